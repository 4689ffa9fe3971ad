/*
 * Hides the cold and freezing start visuals on bodies that carry a SquadAgent. The Setup prefix
 * swaps the effect's start list for an empty one, and the finalizer puts the original back.
 * Suppress deactivates start-effect instances that already exist, which it reads from a non-public
 * field by reflection.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimSquad;

/// <summary>Hides the native cold and freezing start effects on squad agents.</summary>
public static class NpcColdVisuals
{
    static readonly int Cold = "Cold".GetStableHashCode();
    static readonly int Freezing = "Freezing".GetStableHashCode();
    static readonly FieldInfo Instances = AccessTools.Field(typeof(StatusEffect), "m_startEffectInstances");

    public static bool IsCold(StatusEffect? effect) =>
        effect && (effect.NameHash() == Cold || effect.NameHash() == Freezing);

    public static void Suppress(Character? body)
    {
        if (!body || !body.GetComponent<SquadAgent>()) return;
        // Each matching instance is only deactivated, not destroyed, and inactive ones are
        // skipped.
        foreach (var effect in body.GetSEMan().GetStatusEffects())
            if (IsCold(effect) && Instances.GetValue(effect) is GameObject[] objects)
                foreach (var instance in objects)
                    if (instance && instance.activeSelf) instance.SetActive(false);
    }
}

[HarmonyPatch(typeof(StatusEffect), "Setup")]
internal static class NpcColdSetup
{
    static void Prefix(StatusEffect __instance, Character __0, out EffectList? __state)
    {   __state = null;
        if (__0 && __0.GetComponent<SquadAgent>() && NpcColdVisuals.IsCold(__instance)) {
            // The original list is kept in __state, and the finalizer restores it.
            __state = __instance.m_startEffects;
            __instance.m_startEffects = new EffectList();
        }
    }

    /// <summary>
    /// A Harmony finalizer runs whether or not Setup throws, so the swap is always undone.
    /// Returning __exception passes any error on unchanged.
    /// </summary>
    static Exception? Finalizer(StatusEffect __instance, EffectList? __state, Exception? __exception)
    {   if (__state is not null) __instance.m_startEffects = __state;
        return __exception;
    }
}
