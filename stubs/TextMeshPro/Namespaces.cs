// Stand-in namespaces (see README.md): declared so that the plug-in's using directives resolve.
namespace TMPro { internal static class NamespaceMarker { } }
