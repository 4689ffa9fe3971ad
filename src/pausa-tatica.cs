/*
 * Implements a tactical pause that freezes Unity's time scale through a shared PauseClock while
 * strategic mode is active. While the pause is applied, the inventory animator runs on unscaled
 * time; release restores its saved update mode. Patches reapply the pause after the game's own
 * pause update and stop network time from advancing while the pause is active.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimSquad
{
    // Consumer pauses may overlap, but only final release restores the native shared clock.
    public static class TacticalPause
    {
        static readonly PauseClock clock = new PauseClock(() => Time.timeScale, v => Time.timeScale = v);
        static readonly FieldInfo InventoryAnimator = AccessTools.Field(typeof(InventoryGui), "m_animator");
        static Animator inventoryAnimator;
        static AnimatorUpdateMode animatorMode;
        public static bool Requested => clock.Held;
        public static bool Active => Requested && Plugin.Ready && Plugin.Strategic;
        /// <summary>
        /// Hold takes the clock only when it is not already requested, so repeated holds never
        /// stack.
        /// </summary>
        public static void Hold() { if (!Requested) clock.Hold(); Apply(); }
        public static void Toggle()
        {
            if (NpcDialogue.Visible || BaseMarket.Visible) return;
            if (Requested) Release(); else Hold();
        }
        public static void Apply()
        {
            // If strategic mode has ended or the game is shutting down, a held pause releases
            // itself instead of leaving the world frozen.
            if (!Active || !Game.instance || Game.instance.IsShuttingDown()) { if (Requested) Release(); return; }
            clock.Apply(); UpdateInventoryAnimator(true);
        }
        public static void UpdateInventoryAnimator(bool unscaled)
        {
            if (!unscaled) { RestoreAnimator(); return; }
            // Skips an animator that is already switched, so its saved original mode is never
            // overwritten with UnscaledTime.
            if (!InventoryGui.instance || !(InventoryAnimator.GetValue(InventoryGui.instance) is Animator current) || !current || current == inventoryAnimator) return;
            RestoreAnimator();
            inventoryAnimator = current; animatorMode = current.updateMode;
            current.updateMode = AnimatorUpdateMode.UnscaledTime;
        }
        static void RestoreAnimator()
        {
            if (inventoryAnimator) inventoryAnimator.updateMode = animatorMode;
            inventoryAnimator = null;
        }
        public static void Release()
        {
            RestoreAnimator();
            clock.Release(!Menu.IsVisible());
            SimulationSpeed.Refresh();
        }
    }

    [HarmonyPatch(typeof(Game), "UpdatePause")]
    static class TacticalWorldClock
    {
        static void Postfix() { if (TacticalPause.Requested) TacticalPause.Apply(); SimulationSpeed.AfterNativePause(); }
    }

    [HarmonyPatch(typeof(ZNet), "UpdateNetTime")]
    static class TacticalWorldTime
    {
        static bool Prefix() => !TacticalPause.Active;
    }
}
