/*
 * In strategic mode, lets the squad sleep through the night and recover during the time skip. The
 * EverybodyIsTryingToSleep patch uses EveryoneInBed, which gathers the resting local player and
 * loaded recruits into sleepers and requires every recruit record to be loaded and resting.
 * SleepStart calls Begin to tie the sleep to the current ZNet. Each time-skip update passes the
 * elapsed world seconds to Advance. SleepStop calls Finish, which gets everyone out of bed, saves
 * them and resets the shared state.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimSquad;

internal static class SquadSleep
{
    private static readonly List<BodyHealth> sleepers = new();
    private static readonly List<ZDO> saved = new();
    /// <summary>
    /// The ZNet instance the sleep began in; Active compares it with the current one, so a sleep
    /// from a previous world session does not count.
    /// </summary>
    private static ZNet world;
    private static float nextRosterCheck;
    private static bool rosterReady;

    internal static bool Active => world && world == ZNet.instance;

    internal static bool Advances(BodyHealth health) =>
        Active && sleepers.Contains(health) && BodyHealth.IsResting(health.Body);

    private static bool Gather(BodyHealth health)
    {
        // The body must be resting in bed and not fatally wounded, carrying or being carried, nor
        // held by region loading.
        if (!health || !BodyHealth.IsResting(health.Body) || health.State.Fatal || health.Carrier || health.Passenger
            || RegionLoadingGuard.Holding(health.Body))
        {
            return false;
        }

        sleepers.Add(health);
        return true;
    }

    internal static bool EveryoneInBed()
    {
        // Already sleeping (Active), paused, in a menu, or outside sleep hours all mean no new
        // sleep.
        if (Active || TacticalPause.Requested || Menu.IsVisible() || !EnvMan.CanSleep())
            return false;
        sleepers.Clear();
        // sleepers is rebuilt on each check; the player and any loaded, living recruit that fails
        // Gather veto sleep.
        if (!Gather(BodyHealth.Of(Player.m_localPlayer)))
            return false;
        foreach (var agent in SquadAgent.All)
        {
            if (!agent || !agent.Recruited || !agent.Body || agent.Body.IsDead())
                continue;
            if (!Gather(BodyHealth.Of(agent.Body)))
                return false;
        }

        // The full scan of recruit records runs at most once per unscaled second; between scans
        // the last rosterReady is reused.
        if (Time.unscaledTime >= nextRosterCheck)
        {
            nextRosterCheck = Time.unscaledTime + 1f;
            rosterReady = true;
            saved.Clear();
            var iterator = 0;
            // The iterative fetch is called until it reports completion, collecting every VS_Human
            // record.
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("VS_Human", saved, ref iterator)) { }
            foreach (var zdo in saved)
            {
                if (zdo == null || !zdo.IsValid() || !zdo.GetBool("vs_recruited", false) || zdo.GetFloat("health", 1f) <= 0f)
                    continue;
                var loaded = ZNetScene.instance.FindInstance(zdo.m_uid);
                // A recruit that is alive on record but not loaded, or loaded but not resting,
                // blocks sleep.
                if (!loaded || !BodyHealth.IsResting(loaded.GetComponent<Character>()))
                {
                    rosterReady = false;
                    break;
                }
            }
            saved.Clear();
        }

        return rosterReady;
    }

    internal static void Begin() => world = ZNet.instance;

    internal static void Advance(float seconds)
    {
        // Only bodies still resting in this sleep recover, and fatal or dead ones are skipped.
        if (seconds <= 0f)
            return;
        foreach (var health in sleepers)
        {
            if (!health || !Advances(health) || health.State.Fatal || health.Body.IsDead())
                continue;
            health.AdvanceRecovery(seconds);
            health.Project();
        }
    }

    internal static void Finish()
    {
        if (!Active)
            return;
        // world is cleared before beds are left, so Active and Advances are already false.
        world = null;
        foreach (var health in sleepers)
        {
            if (!health)
                continue;
            health.GetOutOfBed();
            health.Save();
        }

        sleepers.Clear();
        rosterReady = false;
        nextRosterCheck = 0f;
    }
}

[HarmonyPatch(typeof(Game), nameof(Game.EverybodyIsTryingToSleep))]
internal static class UseSquadBedsForSleep
{
    static bool Prefix(ref bool __result)
    {
        if (!Plugin.Ready || !Plugin.Strategic)
            return true;
        __result = SquadSleep.EveryoneInBed();
        return false;
    }
}

[HarmonyPatch(typeof(Game), nameof(Game.SleepStart))]
internal static class BeginSquadSleep
{
    static void Prefix()
    {
        if (Plugin.Ready && Plugin.Strategic && BodyHealth.IsResting(Player.m_localPlayer))
            SquadSleep.Begin();
    }
}

[HarmonyPatch(typeof(EnvMan), nameof(EnvMan.UpdateTimeSkip))]
internal static class AdvanceSquadRecoveryWithClock
{
    /// <summary>
    /// NaN marks that no skip was running, so the Postfix adds nothing. Example: the clock reads
    /// 1000 s before and 1060 s after the update, so sleepers recover 60 s.
    /// </summary>
    static void Prefix(EnvMan __instance, out double __state)
        => __state = SquadSleep.Active && __instance.IsTimeSkipping() ? ZNet.instance.GetTimeSeconds() : double.NaN;

    static void Postfix(double __state)
    {
        if (!double.IsNaN(__state) && SquadSleep.Active)
            SquadSleep.Advance((float)(ZNet.instance.GetTimeSeconds() - __state));
    }
}

[HarmonyPatch(typeof(Game), nameof(Game.SleepStop))]
internal static class FinishSquadSleep
{
    static void Prefix() => SquadSleep.Finish();
}
