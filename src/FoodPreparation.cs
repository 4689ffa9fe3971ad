/*
 * Rewrites item tooltips and holds the food timing and rest rules. For the bandage item, its
 * description is swapped for the translated text. For meal items with positive nutrition, the
 * health, stamina, eitr, duration and regen lines are replaced by one coloured nutrition line.
 * FoodRules turns remaining and total food time into strength and replacement checks.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimSquad;

[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
internal static class FoodNutritionTooltip
{
    private static readonly string[] Removed = { "$item_food_health:", "$item_food_stamina:", "$item_food_eitr:", "$item_food_duration:", "$item_food_regen:" };
    private static void Postfix(ItemDrop.ItemData __0, ref string __result)
    {
        // Bandages only get their description translated. The early return keeps them out of the
        // nutrition rewrite below.
        if (Plugin.Ready && __0?.m_shared.m_name == "Bandagem" && !string.IsNullOrEmpty(__result))
        { var source = __0.m_shared.m_description; if (!string.IsNullOrEmpty(source)) __result = __result.Replace(source, ModText.Get(source)); return; }
        if (!Plugin.Ready || !CompanionFood.MealItem(__0) || string.IsNullOrEmpty(__result)) return;
        var nutrition = HungerFood.Nutrition(__0);
        if (nutrition <= 0) return;
        var lines = new List<string>(); var inserted = false;
        foreach (var line in __result.Split('\n'))
        {
            // The nutrition line goes where the first removed stat line was. Later matches are
            // just dropped, and leftover '\r' is trimmed from the kept lines.
            if (System.Array.Exists(Removed, token => line.Contains(token))) { if (!inserted) { lines.Add(ModText.Get("Nutrição: ") + "<color=#e5ca83>" + nutrition.ToString("0.##") + "</color>"); inserted = true; } continue; }
            lines.Add(line.TrimEnd('\r'));
        }
        // If the tooltip had none of the removed lines, the nutrition line is added at the end.
        if (!inserted) lines.Add(ModText.Get("Nutrição: ") + "<color=#e5ca83>" + nutrition.ToString("0.##") + "</color>");
        __result = string.Join("\n", lines);
    }
}

public static class FoodRules
{
    /// <summary>
    /// The remaining fraction is clamped to 0..1 and raised to 0.3, so strength falls slowly at
    /// first. For example, 50 of 100 gives 0.5^0.3 ≈ 0.81. A duration of zero, a negative duration
    /// or NaN gives 0.
    /// </summary>
    public static float Strength(float remaining, float duration)
        => !(duration > 0) ? 0 : (float)Math.Pow(Math.Max(0, Math.Min(1, remaining / duration)), .3);
    /// <summary>
    /// True only below half time, e.g. 49 of 100 but not 50.
    /// </summary>
    public static bool Replaceable(float remaining, float duration) => duration > 0 && remaining < duration * .5f;
    public static bool CanRest(bool warm, bool shelter, bool sitting, bool enemy, bool wet, bool burning, bool cold)
        => warm && (shelter || sitting) && !enemy && !wet && !burning && !cold;
}
