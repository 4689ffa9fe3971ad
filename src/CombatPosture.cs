/*
 * Holds three combat toggles (aggressive, blocking and ranged) for the player and recruited squad
 * members. They persist as "1"/"0" text in the player's custom data, or as bools on the network
 * object for others. State attaches this component on first use and loads it lazily, and the
 * static accessors read from it. Guard uses the blocking toggle to pick the nearest threat and try
 * a defense against it.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimSquad;

public sealed class CombatPosture : MonoBehaviour
{
    const string AggressiveKey = "vs_combat_aggressive", BlockKey = "vs_combat_block", RangedKey = "vs_combat_ranged";
    Humanoid body;
    bool loaded, aggressive, blocking, ranged;
    readonly List<Character> nearby = new List<Character>();

    /// <summary>
    /// Nearest threat from the last scan; it is reused between scans, so Guard keeps trying the
    /// same target without rescanning every frame.
    /// </summary>
    Character threat;
    float nextScan;
    void Awake() { body = GetComponent<Humanoid>(); }
    void Load()
    {
        if (loaded) return;
        if (body is Player player)
        {
            aggressive = player.m_customData.TryGetValue(AggressiveKey, out var stored) && stored == "1";
            blocking = player.m_customData.TryGetValue(BlockKey, out var guard) && guard == "1";
            ranged = player.m_customData.TryGetValue(RangedKey, out var projectile) && projectile == "1";
            loaded = true;
            return;
        }
        // A non-player without a valid network view stays unloaded, so the next State call retries
        // instead of keeping the false defaults for good.
        var view = GetComponent<ZNetView>(); if (!view || !view.IsValid()) return;
        aggressive = view.GetZDO().GetBool(AggressiveKey, false);
        blocking = view.GetZDO().GetBool(BlockKey, false);
        ranged = view.GetZDO().GetBool(RangedKey, false);
        loaded = true;
    }
    static CombatPosture State(Character c)
    {
        if (!Controlled(c)) return null;
        var state = c.GetComponent<CombatPosture>();
        // Attached on demand. Characters outside the player and recruited squad get null, so every
        // accessor reads false for them.
        if (!state) state = c.gameObject.AddComponent<CombatPosture>();
        state.Load(); return state;
    }
    public static bool Controlled(Character c)
    {
        if (!c) return false;
        var agent = c.GetComponent<SquadAgent>();
        return c == Player.m_localPlayer || agent != null && agent.Recruited;
    }
    public static bool Aggressive(Character c) { var s = State(c); return s != null && s.aggressive; }
    public static bool Blocking(Character c) { var s = State(c); return s != null && s.blocking; }
    public static bool Ranged(Character c) { var s = State(c); return s != null && s.ranged; }
    public static void SetRanged(Humanoid body, bool enabled)
    {
        // Does nothing when the value is unchanged; turning ranged off also stops any ranged
        // combat in progress.
        var state = State(body); if (state == null || state.ranged == enabled) return;
        state.ranged = enabled;
        if (body is Player player) player.m_customData[RangedKey] = enabled ? "1" : "0";
        else
        {
            var view = body.GetComponent<ZNetView>();
            if (view && view.IsValid() && view.IsOwner()) view.GetZDO().Set(RangedKey, enabled);
        }
        if (!enabled) RangedCombat.Stop(body);
    }
    public static float DefenseBonus(Character c) { return Blocking(c) ? 20f : 0f; }
    /// <summary>
    /// Example: a base of 90 while blocking gives 110, which is clamped to 100.
    /// </summary>
    public static float DefenseLevel(Character c, float baseLevel) { return Mathf.Clamp(baseLevel + DefenseBonus(c), 0f, 100f); }
    public static void Set(Character c, bool? aggressive = null, bool? blocking = null)
    {
        var state = State(c); if (state == null) return;
        if (aggressive != null) state.aggressive = aggressive.Value;
        if (blocking != null) state.blocking = blocking.Value;
        if (c is Player player)
        {
            player.m_customData[AggressiveKey] = state.aggressive ? "1" : "0";
            player.m_customData[BlockKey] = state.blocking ? "1" : "0";
            return;
        }
        var view = c.GetComponent<ZNetView>();
        // Only the owner of the network object writes it; on other clients the change stays in
        // this component's memory.
        if (view && view.IsValid() && view.IsOwner())
        {
            view.GetZDO().Set(AggressiveKey, state.aggressive);
            view.GetZDO().Set(BlockKey, state.blocking);
        }
    }
    public static bool Guard(Humanoid body)
    {
        var state = State(body); if (state == null || !state.blocking) return false;
        if (Time.time >= state.nextScan)
        {
            // Rescans at most every 0.15 s; between scans the cached threat is reused.
            state.nextScan = Time.time + 0.15f; state.threat = null;
            NearbyCharacters.Collect(body.transform.position, 5f, state.nearby);
            // Starting from 25, the squared 5 m scan radius, this picks the closest character that
            // is both threatening and an enemy.
            var lowest = 25f;
            foreach (var c in state.nearby) if (Defense.Threatening(body, c) && BaseAI.IsEnemy(body, c)) {
                    var distance = (c.transform.position - body.transform.position).sqrMagnitude;
                    if (distance < lowest) { lowest = distance; state.threat = c; }
                }
        }
        return state.threat && Defense.Try(body, state.threat);
    }
}
