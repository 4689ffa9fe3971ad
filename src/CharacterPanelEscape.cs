/*
 * Skips the Menu and InventoryGui Update in any frame where CloseCharacterWithEscape returns true;
 * without a plugin instance both run normally.
 */
using HarmonyLib;

namespace ValheimSquad;

[HarmonyPatch(typeof(Menu), nameof(Menu.Update))]
internal static class CharacterPanelEscapeMenu
{
    private static bool Prefix() => !Plugin.Instance || !Plugin.Instance.CloseCharacterWithEscape();
}

[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Update))]
internal static class CharacterPanelEscapeInventory
{
    private static bool Prefix() => !Plugin.Instance || !Plugin.Instance.CloseCharacterWithEscape();
}
