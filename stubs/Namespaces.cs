// Namespaces that the plug-in names only in using lines (RoR2.Orbs, RoR2.Stats, HG, HG.BlendableTypes,
// BepInEx.Bootstrap). A namespace exists in an assembly only when it holds a type, so each holds one empty
// marker type. Plain stand-ins: nothing else.
namespace RoR2.Orbs { internal static class NamespaceMarker { } }
namespace RoR2.Stats { internal static class NamespaceMarker { } }
namespace HG { internal static class NamespaceMarker { } }
namespace HG.BlendableTypes { internal static class NamespaceMarker { } }
namespace BepInEx.Bootstrap { internal static class NamespaceMarker { } }
