// Stand-in namespaces of the game's Zorro framework that the plug-in imports but takes nothing from (see README.md, "Stand-ins").
namespace Zorro.Core.CLI { internal static class NamespaceMarker { } }
namespace Zorro.PerFrameAction { internal static class NamespaceMarker { } }
namespace Zorro.UI.Elements { internal static class NamespaceMarker { } }
namespace Zorro.UI.Modal { internal static class NamespaceMarker { } }
