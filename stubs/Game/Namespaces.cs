// Stand-in namespaces (see README.md): declared so that the plug-in's using directives resolve.
namespace Peak { internal static class NamespaceMarker { } }
namespace Peak.Afflictions { internal static class NamespaceMarker { } }
namespace Peak.Network.NetCode { internal static class NamespaceMarker { } }
namespace Peak.UI.Indicators { internal static class NamespaceMarker { } }
