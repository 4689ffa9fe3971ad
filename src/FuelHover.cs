/*
 * Builds hover text showing a building piece's fuel. It does this by finding, through reflection,
 * the first component under the piece that has a positive m_maxFuel and is not marked as not using
 * fuel. Field and method lookups are cached per component type. Each piece's result sits in a weak
 * table so it goes away with the piece, and Clear drops that per-piece cache. Reads are limited to
 * one every 0.2 s of unscaled time and otherwise reuse the last text. HealthBands splits life on a
 * 0–100 scale into bar fractions.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace ValheimSquad;

public static class FuelHover
{
    /// <summary>
    /// Types without m_maxFuel are cached too, so they are not reflected again.
    /// </summary>
    private static readonly Dictionary<Type, Info> types = new();
    private static ConditionalWeakTable<Piece, Entry> objects = new();
    /// <summary>
    /// The fuel key for network data is read once from the game's static field.
    /// </summary>
    private static readonly int Fuel = (int)AccessTools.Field(typeof(ZDOVars), "s_fuel").GetValue(null);
    public static void Clear() => objects = new ConditionalWeakTable<Piece, Entry>();
    private static FieldInfo OptionalField(Type type, string name)
    {
        // Walks base types because a private field declared on a base class is not returned when
        // the derived type is queried.
        for (var current = type; current != null; current = current.BaseType)
        {
            var field = current.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            if (field != null) return field;
        }
        return null;
    }
    private static Entry Resolve(Piece root)
    {
        var entry = new Entry();
        foreach (var behaviour in root.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (!behaviour) continue;
            var type = behaviour.GetType();
            if (!types.TryGetValue(type, out var info))
            {
                info = new Info { Maximum = OptionalField(type, "m_maxFuel") };
                if (info.Maximum != null)
                {
                    info.Use = OptionalField(type, "m_useFuel");
                    info.Infinite = OptionalField(type, "m_infiniteFuel");
                    info.Read = type.GetMethod("GetFuel", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null);
                }
                types[type] = info;
            }
            // A component is skipped when it has an m_useFuel flag that is false.
            if (info.Maximum == null || info.Use != null && !(bool)info.Use.GetValue(behaviour)) continue;
            var maximum = Convert.ToSingle(info.Maximum.GetValue(behaviour));
            if (maximum <= 0) continue;
            // The network view may sit on the component itself or on a parent.
            var view = behaviour.GetComponent<ZNetView>() ?? behaviour.GetComponentInParent<ZNetView>();
            entry.Source = behaviour;
            entry.View = view;
            entry.Info = info;
            entry.Maximum = maximum;
            entry.Found = true;
            entry.Infinite = info.Infinite != null && (bool)info.Infinite.GetValue(behaviour);
            break;
        }
        return entry;
    }
    public static string Read(Collider collider)
    {
        if (!collider) return "";
        var piece = collider.GetComponentInParent<Piece>();
        if (!piece) return "";
        // Resolve runs once per piece. A piece without fuel keeps a not-found entry until Clear,
        // so it is not rescanned on every hover.
        var entry = objects.GetValue(piece, Resolve);
        if (!entry.Found) return "";
        // If the fuel component was destroyed while the piece lives, the entry is dropped so the
        // next hover rescans.
        if (!entry.Source) { objects.Remove(piece); return ""; }
        if (entry.Infinite) return ModText.Get("Combustível infinito");
        if (Time.unscaledTime < entry.NextRead) return entry.Text;
        entry.NextRead = Time.unscaledTime + .2f;
        if (!entry.View || !entry.View.IsValid()) return entry.Text = "";
        // Uses the component's GetFuel when present, otherwise the fuel float in network data. The
        // value is clamped, so 12.3 read against a maximum of 10 shows "10 / 10".
        var amount = entry.Info.Read != null ? Convert.ToSingle(entry.Info.Read.Invoke(entry.Source, null)) : entry.View.GetZDO().GetFloat(Fuel, 0);
        return entry.Text = ModText.Get("Combustível ") + Mathf.Clamp(amount, 0, entry.Maximum).ToString("0.#") + " / " + entry.Maximum.ToString("0.#");
    }
    private sealed class Info { public FieldInfo Maximum, Use, Infinite; public MethodInfo Read; }
    private sealed class Entry { public MonoBehaviour Source; public ZNetView View; public Info Info; public float Maximum, NextRead; public bool Infinite, Found; public string Text = ""; }
}

public readonly struct HealthBands
{
    private static float Fraction(float value) => Math.Max(0, Math.Min(1, value / 100f));
    public readonly float Life, Treated, Cut, Blunt;
    /// <summary>
    /// Bands are cumulative slices that sum to 1. For example, life 50, treated 20 and cuts 40 give
    /// Life 0.5 and Treated 0.2. The cuts are capped to Cut 0.3, leaving Blunt 0.
    /// </summary>
    public HealthBands(float life, float treated, float cuts)
    {
        Life = Fraction(life);
        var afterTreated = Fraction(life + Math.Max(0, treated));
        var afterCuts = Fraction(life + Math.Max(0, treated) + Math.Max(0, cuts));
        Treated = Math.Max(0, afterTreated - Life);
        Cut = Math.Max(0, afterCuts - afterTreated);
        Blunt = Math.Max(0, 1 - afterCuts);
    }
}
