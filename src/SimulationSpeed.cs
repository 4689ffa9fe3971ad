/*
 * In strategic mode, takes over the hotbar buttons and drives Time.timeScale from the selected
 * game speed. Select picks a speed unless a dialogue, menu or text field is open, and Refresh
 * applies it when nothing is paused. AfterNativePause re-applies the scale after the game's own
 * pause handling and drops a fast speed while the squad is fighting. Reset returns to normal speed
 * and gives up control of the clock.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace ValheimSquad
{
    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButtonDown), new[] { typeof(string) })]
    internal static class SquadSpeedKeysReplaceHotbar
    {
        private static bool Prefix(string __0, ref bool __result)
        {
            // In strategic mode, any button whose name starts with "Hotbar" reports not pressed,
            // and the native check is skipped.
            if (!Plugin.Ready || !Plugin.Strategic || string.IsNullOrEmpty(__0) ||
                !__0.StartsWith("Hotbar", StringComparison.Ordinal))
                return true;
            __result = false;
            return false;
        }
    }

    public static class SimulationSpeed
    {
        /// <summary>
        /// Set whenever this class writes the time scale; Reset lowers a fast scale only when this
        /// flag shows the class set it.
        /// </summary>
        private static bool ownsClock;
        private static float nextWorldCombatScan;
        private static readonly GameSpeedRules clock = new GameSpeedRules();
        /// <summary>
        /// The selected speed is used directly as the time-scale multiplier.
        /// </summary>
        public static int Selected => clock.Speed;
        private static bool Enabled => Plugin.Ready && Plugin.Strategic &&
            Game.instance && !Game.instance.IsShuttingDown();

        public static void Select(int speed)
        {
            if (!Enabled || NpcDialogue.Visible || BaseMarket.Visible ||
                Menu.IsVisible() || TextInput.IsVisible() ||
                Console.IsVisible() || NativeInventoryBridge.EditingText) return;
            clock.Select(speed);
            // Selecting a speed forces an immediate combat scan and ends any tactical pause.
            nextWorldCombatScan = 0f;
            if (TacticalPause.Requested) TacticalPause.Release();
            Refresh();
        }

        public static void Refresh()
        {
            // Refresh never overrides a pause or an open menu.
            if (!Enabled || TacticalPause.Requested || Game.IsPaused() || Menu.IsVisible())
                return;
            Time.timeScale = Selected;
            ownsClock = true;
            TacticalPause.UpdateInventoryAnimator(Selected != 1);
        }

        public static void AfterNativePause()
        {
            if (!Enabled)
            {
                Reset();
                return;
            }
            bool paused = TacticalPause.Requested || Game.IsPaused() || Menu.IsVisible();
            // A speed above normal is reset while the squad is in combat.
            if (!paused && Selected > 1 && SquadInCombat()) clock.Reset();
            Time.timeScale = clock.Scale(Time.timeScale, true, paused);
            ownsClock = true;
            TacticalPause.UpdateInventoryAnimator(paused || Selected != 1);
        }

        private static bool Fit(Character c)
        {
            return c && !c.IsDead() && !BodyHealth.Incapacitated(c) && !PrisonerCustody.Held(c);
        }

        private static bool SquadInCombat()
        {
            Player player = Player.m_localPlayer;
            // A cheap check comes first: the local player is attacking and the survivor combat
            // target is still fit.
            if (Fit(player) && HumanBrain.AttackingNow(player) &&
                Fit(Plugin.Instance?.SurvivorCombatTarget)) return true;
            float now = Time.unscaledTime;
            // The world scan runs at most every 0.1 s of unscaled time; between scans this returns
            // false.
            if (now < nextWorldCombatScan) return false;
            nextWorldCombatScan = now + 0.1f;
            foreach (Character actor in Character.GetAllCharacters())
            {
                if (actor == player || !HumanBrain.AttackingNow(actor) || !Fit(actor))
                    continue;
                Character target = CombatDirector.IntendedVictim(actor);
                // Only attacks on a fit victim within 35 m count, compared as squared distances.
                if (!Fit(target) || (actor.transform.position - target.transform.position)
                    .sqrMagnitude > 35f * 35f) continue;
                // Combat counts when either the attacker or the victim is on the player's side.
                if (HumanFactions.PlayerSide(actor) || HumanFactions.PlayerSide(target))
                    return true;
            }
            return false;
        }

        public static void Reset()
        {
            clock.Reset();
            // Only a fast scale this class set is lowered; a slower scale is left as it is.
            if (ownsClock && Time.timeScale > 1f) Time.timeScale = 1f;
            ownsClock = false;
            if (!TacticalPause.Requested)
                TacticalPause.UpdateInventoryAnimator(false);
        }
    }
}
