// Stand-in for the game's Valheim.SettingsGui namespace (host): the plug-in imports it but uses no type from it.
namespace Valheim.SettingsGui { internal static class NamespaceMarker { } }
