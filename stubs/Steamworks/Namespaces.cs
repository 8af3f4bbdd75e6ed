// Stand-in namespaces (see README.md): declared so that the plug-in's using directives resolve.
namespace Steamworks { internal static class NamespaceMarker { } }
