/*
 * Works out a cold, freezing and wet reading for a world position and swaps it in for EnvMan's
 * answers while a player's environment status effects are updated. The Player prefix opens a Scope
 * that sets the shared static Current, the three EnvMan postfixes return Current's flags while it
 * has a value, and the finalizer restores the earlier value. At draws one weighted environment per
 * biome sector, seeded by the current environment period. That draw is cached until the period or
 * the ZNet instance changes, and Clear resets all of this state.
 */
using System;
using UnityEngine;

namespace ValheimSquad;

public readonly struct ClimateReading
{
    public readonly bool Cold;
    public readonly bool Freezing;
    public readonly bool Wet;

    public ClimateReading(bool cold, bool freezing, bool wet)
    {
        Cold = cold;
        Freezing = freezing;
        Wet = wet;
    }
}

public static class ActorClimate
{
    private static readonly System.Reflection.MethodInfo Select =
        HarmonyLib.AccessTools.Method(typeof(EnvMan), "SelectWeightedEnvironment");
    private static readonly System.Reflection.FieldInfo Duration =
        HarmonyLib.AccessTools.Field(typeof(EnvMan), "m_environmentDuration");
    private static readonly System.Reflection.FieldInfo Corners =
        HarmonyLib.AccessTools.Field(typeof(Heightmap), "m_cornerBiomes");
    /// <summary>
    /// keyed by sector reference and valid only for the stored period and ZNet instance
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<BiomeSector, EnvSetup> cached = new();
    private static ZNet? world;
    /// <summary>
    /// long.MinValue never equals a real period, so the first call always starts a fresh cache
    /// </summary>
    private static long period = long.MinValue;
    public static ClimateReading? Current { get; private set; }

    public static void Clear()
    {
        cached.Clear();
        period = long.MinValue;
        world = null;
        Current = null;
    }

    // the climate an actor would get at a position, including its night additions
    public static ClimateReading At(Vector3 position)
    {
        EnvMan env = EnvMan.instance;
        if (!env || !ZNet.instance)
            return new ClimateReading(false, false, false);

        // whole seconds of world time divided by the environment duration, e.g. 3650 s with a
        // duration of 666 gives period 5; Max guards against a zero duration
        long period = ZNet.instance.GetTime().Ticks /
                      TimeSpan.TicksPerSecond / System.Math.Max(1L, (long)Duration.GetValue(env));
        // a reference change on ZNet.instance means a new world session, so entries from the old
        // one are dropped
        if (world != ZNet.instance || period != ActorClimate.period)
        {
            cached.Clear();
            world = ZNet.instance;
            ActorClimate.period = period;
        }

        Heightmap heightmap = Heightmap.FindHeightmap(position);
        Heightmap.Biome biome = Heightmap.FindBiome(position);
        BiomeSector sector = null!;
        // takes the first corner sector whose biome matches the position's biome; with no match
        // sector stays null and nothing is drawn or cached
        if (heightmap && Corners.GetValue(heightmap) is System.Collections.Generic.IEnumerable<BiomeSector> corners)
            foreach (BiomeSector corner in corners)
                if (corner != null && corner.Biome == biome)
                {
                    sector = corner;
                    break;
                }

        // the same sector always takes the same value within a period, so each
        // one is drawn once however many actors hold it
        EnvSetup setup = null!;
        if (sector != null && !cached.TryGetValue(sector, out setup))
        {
            System.Collections.Generic.List<EnvEntry>? environments = env.GetAvailableEnvironments(sector);
            if (environments != null && environments.Count > 0)
            {
                // Unity's random state is global, so it is saved and restored, even if the
                // reflected call throws, to leave other random users undisturbed
                UnityEngine.Random.State saved = UnityEngine.Random.state;
                try
                {
                    // seeding with the period makes the draw repeat for the same sector within one
                    // period; the cast truncates to int
                    UnityEngine.Random.InitState((int)period);
                    setup = Select.Invoke(env, new object[] { environments }) as EnvSetup;
                }
                finally { UnityEngine.Random.state = saved; }
                // only non-null results are cached, so a failed draw is retried on the next call
                if (setup != null) cached[sector] = setup;
            }
        }

        // falls back to the live environment only when the position is in the biome EnvMan reports
        // as current
        if (setup == null && env.GetCurrentBiome() == biome)
            setup = env.GetCurrentEnvironment();

        bool night = EnvMan.IsNight();
        if (setup != null)
            return new ClimateReading(
                setup.m_isCold || (night && setup.m_isColdAtNight),
                setup.m_isFreezing || (night && setup.m_isFreezingAtNight),
                setup.m_isWet);

        // with no environment at all, night alone counts as cold, Mountain and DeepNorth are cold
        // and freezing, and Swamp is wet
        bool snow = biome == Heightmap.Biome.Mountain || biome == Heightmap.Biome.DeepNorth;
        return new ClimateReading(night || snow, snow, biome == Heightmap.Biome.Swamp);
    }

    // scopes an actor while its status effects are worked out; nested scopes
    // restore the previous value
    public sealed class Scope : System.IDisposable
    {
        readonly ClimateReading? previous;
        public Scope(Vector3 position)
        {
            previous = Current;
            Current = ActorClimate.At(position);
        }
        public void Dispose() => Current = previous;
    }
}

// the same status effects a survivor gets, read where the survivor stands
[HarmonyLib.HarmonyPatch(typeof(Player), nameof(Player.UpdateEnvStatusEffects))]
internal static class SurvivorLocalClimate
{
    /// <summary>
    /// when Plugin.Ready is false no scope opens, Current stays as it was, and the EnvMan postfixes
    /// change nothing
    /// </summary>
    static void Prefix(Player __instance, out ActorClimate.Scope? __state) =>
        __state = Plugin.Ready ? new ActorClimate.Scope(__instance.transform.position) : null;

    // closes the scope on the error path too
    static System.Exception? Finalizer(System.Exception? __exception, ActorClimate.Scope? __state)
    {
        __state?.Dispose();
        // returning the exception unchanged lets it propagate after Current is restored
        return __exception;
    }
}

[HarmonyLib.HarmonyPatch(typeof(EnvMan), nameof(EnvMan.IsCold))]
internal static class ActorLocalCold
{
    static void Postfix(ref bool __result)
    {
        // overrides the original result only while a scope is open
        if (ActorClimate.Current.HasValue) __result = ActorClimate.Current.Value.Cold;
    }
}

[HarmonyLib.HarmonyPatch(typeof(EnvMan), nameof(EnvMan.IsFreezing))]
internal static class ActorLocalFreezing
{
    static void Postfix(ref bool __result)
    {
        if (ActorClimate.Current.HasValue) __result = ActorClimate.Current.Value.Freezing;
    }
}

[HarmonyLib.HarmonyPatch(typeof(EnvMan), nameof(EnvMan.IsWet))]
internal static class ActorLocalWet
{
    static void Postfix(ref bool __result)
    {
        if (ActorClimate.Current.HasValue) __result = ActorClimate.Current.Value.Wet;
    }
}
