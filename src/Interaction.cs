/*
 * Makes copper and silver deposits finite. Pickaxe hits from player-side characters become ore
 * placed straight into the hitter's inventory, replacing the game's own damage handling. FiniteOre
 * is attached to a matching rock on demand. It keeps stock, accumulated work and cost per ore in
 * the rock's network data, and the owner computes the reserve once from area health and the drop
 * table. Harmony patches send Damage on matching rocks to Hit, skip MineRock5 support checks for
 * them, and make beacon searches pass over exhausted deposits. HarvestToolRules ranks candidate
 * tools.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimSquad;

public sealed class FiniteOre : MonoBehaviour
{
    /// <summary>
    /// Last frame each hitter was counted, so one hitter scores at most once per frame.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<Humanoid, int> hitFrames = new();

    public static bool Matches(Component component)
    {
        if (!component) return false;
        // Cuts from the first '(' on, then trims and lowercases, so "SilverVein(Clone)" matches
        // "silvervein".
        var name = component.name; var cut = name.IndexOf('('); if (cut >= 0) name = name.Substring(0, cut);
        name = name.TrimEnd().ToLowerInvariant();
        return name == "rock4_copper" || name == "rock4_copper_frac" || name == "silvervein" || name == "silvervein_frac";
    }
    public static FiniteOre Of(Component rock)
    {
        if (!Matches(rock)) return null;
        var ore = rock.GetComponent<FiniteOre>();
        if (!ore) { ore = rock.gameObject.AddComponent<FiniteOre>(); ore.rock = rock; }
        return ore;
    }
    /// <summary>
    /// The MineRock5 parent is tried first, then MineRock, then Destructible.
    /// </summary>
    public static FiniteOre Find(Collider hit) => hit ? Of(hit.GetComponentInParent<MineRock5>() ?? (Component)hit.GetComponentInParent<MineRock>() ?? hit.GetComponentInParent<Destructible>()) : null;
    private static readonly FieldInfo Areas = AccessTools.Field(typeof(MineRock5), "m_hitAreas"), AreaHealth = AccessTools.Field(AccessTools.Inner(typeof(MineRock5), "HitArea"), "m_health");
    private static readonly MethodInfo LoadHealth = AccessTools.Method(typeof(MineRock5), "LoadHealth");
    private const string StockKey = "vs_ore_stock_v1", WorkKey = "vs_ore_work_v1", CostKey = "vs_ore_cost_v1";
    private Component rock; private MineRock5 source; private ZNetView view; private ItemDrop ore; private bool configured; private float nextNotice;

    private bool Configure()
    {
        // After the first success, only validity is rechecked.
        if (configured) return source && view && view.IsValid() && ore;
        if (!rock) rock = GetComponent<MineRock5>() ?? (Component)GetComponent<MineRock>() ?? GetComponent<Destructible>();
        if (!rock || !ZNetScene.instance) return false;
        view = GetComponent<ZNetView>();
        if (!view || !view.IsValid()) return false;
        source = rock as MineRock5;
        // For a Destructible, mining stats come from the MineRock5 on the prefab it spawns when
        // destroyed.
        if (!source && rock is Destructible destructible && destructible.m_spawnWhenDestroyed) source = destructible.m_spawnWhenDestroyed.GetComponent<MineRock5>();
        if (!source) return false;
        var prefab = ZNetScene.instance.GetPrefab(name.ToLowerInvariant().Contains("silver") ? "SilverOre" : "CopperOre");
        ore = prefab ? prefab.GetComponent<ItemDrop>() : null; configured = ore != null;
        return configured;
    }
    private bool EnsureReserve()
    {
        if (!Configure()) return false;
        // A stock of -1 means not yet computed. An existing stock, even 0, is kept.
        if (view.GetZDO().GetInt(StockKey, -1) >= 0) return true;
        // Only the owner writes the reserve. A non-owner gets false, so Remaining reports -1.
        RemoteSimulation.Own(rock); if (!view.IsOwner()) return false;
        // Health is scaled by world level using the game's mine HP multiplier.
        float health = source.m_health * (1f + Game.m_worldLevel * (Game.instance ? Game.instance.m_worldLevelMineHPMultiplier : 0f));
        double extractableShare = 0;
        if (rock is MineRock5)
        {
            LoadHealth.Invoke(rock, null);
            if (Areas.GetValue(rock) is not System.Collections.IList areas || areas.Count == 0) return false;
            // Each hit area adds its health share, clamped to 0..1, so a fresh rock with four
            // areas scores up to 4.
            foreach (var area in areas)
                extractableShare += Mathf.Clamp01((float)AreaHealth.GetValue(area) / Mathf.Max(1f, health));
        }
        else extractableShare = source.GetComponentsInChildren<Collider>().Length;
        var drops = source.m_dropItems;
        double totalWeight = 0, oreWeight = 0;
        foreach (var drop in drops.m_drops)
        {
            totalWeight += Math.Max(0, drop.m_weight);
            if (drop.m_item && drop.m_item.name == ore.name)
                oreWeight += Math.Max(0, drop.m_weight) * (drop.m_stackMin + drop.m_stackMax) * .5;
        }
        if (totalWeight <= 0 || oreWeight <= 0) return false;
        // Expected ore per full share: drops 2–4 at chance 1, with ore as the only entry stacking
        // 1–1, gives 3 × 1 × resource rate.
        var expected = (drops.m_dropMin + drops.m_dropMax) * .5 * drops.m_dropChance * oreWeight / totalWeight * Math.Max(0, Game.m_resourceRate);
        var reserve = OreReserveRules.Reserve(extractableShare, expected);
        // Cost is damage per ore. For example, share 4, health 100 and reserve 20 give 20, with a
        // floor of 0.01.
        var cost = reserve > 0 ? (float)Math.Max(.01, extractableShare * health / reserve) : 1f;
        view.GetZDO().Set(CostKey, cost); view.GetZDO().Set(WorkKey, 0f); view.GetZDO().Set(StockKey, reserve);
        return true;
    }
    /// <summary>
    /// Returns -1 whenever the reserve cannot be set up.
    /// </summary>
    public int Remaining { get { if (!EnsureReserve()) return -1; return view.GetZDO().GetInt(StockKey, -1); } }
    public int ToolTier { get { if (!Configure()) return 0; return source.m_minToolTier; } }
    public string Hover
    {
        get
        {
            var left = Remaining;
            // No suffix is shown while the reserve is unknown.
            return ModText.Get(name.ToLowerInvariant().Contains("silver") ? "Veio de prata" : "Depósito de cobre") + (left < 0 ? "" : left == 0 ? ModText.Get(" • Esgotado") : ModText.Format(" • {0} restantes", left));
        }
    }
    /// <summary>
    /// Returns null when mining can go ahead. It checks for stock and for room for one ore.
    /// </summary>
    public string OrderBlock(Humanoid body)
    {
        var left = Remaining;
        if (left == 0) return "Depósito esgotado";
        if (left < 0) return "Depósito aguardando carregamento";
        if (!body.GetInventory().CanAddItem(ore.m_itemData, 1)) return "Inventário cheio";
        return null;
    }
    /// <summary>
    /// Notices from one deposit are limited to one every 2 s.
    /// </summary>
    private void Notice(Humanoid body, string text) { if (Time.time < nextNotice) return; nextNotice = Time.time + 2f; Plugin.Instance?.WorldNotice(text, body, false, null); }
    public void Hit(HitData hit)
    {
        if (hit?.GetAttacker() is not Humanoid body || !body || !HumanFactions.PlayerSide(body) || hit.m_damage.m_pickaxe <= 0 || BodyHealth.Incapacitated(body)) return;
        if (!EnsureReserve()) return;
        // Ownership is taken before the counters in network data are written.
        RemoteSimulation.Own(rock); if (!view.IsOwner()) return;
        var block = OrderBlock(body); if (block != null) { Notice(body, block); return; }
        // The current weapon must do pickaxe damage and, if it uses durability, have some left.
        if (body.GetCurrentWeapon() is not { } tool || (tool.m_shared.m_damages.m_pickaxe <= 0 || tool.m_shared.m_useDurability && tool.m_durability <= 0)) return;
        if (!hit.CheckToolTier(source.m_minToolTier)) { Notice(body, "Precisa de uma picareta de categoria superior"); return; }
        if (hitFrames.TryGetValue(body, out var frame) && frame == Time.frameCount) return;
        // Resistances are applied to the hit in place, so the total below is after the rock's
        // modifiers.
        hit.ApplyResistance(source.m_damageModifiers, out _);
        var damage = hit.GetTotalDamage(); if (damage <= 0) return;
        hitFrames[body] = Time.frameCount;
        ZDO savedZdo = view.GetZDO();
        var left = savedZdo.GetInt(StockKey, 0); var costPerOre = savedZdo.GetFloat(CostKey, 1); var work = savedZdo.GetFloat(WorkKey, 0) + damage;
        // Accumulated work converts to whole ores, limited by the remaining stock.
        var goods = OreReserveRules.Earned(work, costPerOre, left);
        var delivered = 0;
        var inventory = body.GetInventory();
        // Items are added one at a time so a full inventory stops delivery early. Only delivered
        // items leave the stock.
        for (int index = 0; index < goods; index++)
        {
            if (!inventory.CanAddItem(ore.m_itemData, 1)) break;
            var item = ore.m_itemData.Clone();
            item.m_stack = 1;
            item.m_dropPrefab = ore.gameObject;
            if (!inventory.AddItem(item)) break;
            delivered++;
        }
        // Whether delivery was cut short is passed on, so the leftover work depends on it.
        savedZdo.Set(WorkKey, OreReserveRules.Retained(work, costPerOre, delivered, delivered < goods));
        savedZdo.Set(StockKey, left - delivered);
        // Only non-players lose tool durability here.
        if (!(body is Player) && tool.m_shared.m_useDurability) tool.m_durability = Mathf.Max(0, tool.m_durability - tool.m_shared.m_useDurabilityDrain * Game.m_durabilityRate);
        source.m_hitEffect.Create(hit.m_point, Quaternion.identity, null, 1, -1, body.GetZDOID());
        body.GetComponent<SquadAgent>()?.PersistInventory();
        if (delivered > 0)
        {
            if (body is Player player) player.AddKnownItem(ore.m_itemData); else SquadKnowledge.Learn(body);
        }
        // Equal values mean this hit emptied the deposit.
        if (left == delivered) Notice(body, "Depósito esgotado");
    }
}

[HarmonyPatch]
internal static class FiniteOreDamage
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(Destructible), nameof(Destructible.Damage));
        yield return AccessTools.Method(typeof(MineRock5), nameof(MineRock5.Damage));
    }
    private static bool Prefix(Component __instance, HitData __0)
    {
        // Matching rocks skip the original Damage entirely, so they never take normal damage or
        // break.
        if (!Plugin.Ready || !FiniteOre.Matches(__instance)) return true;
        FiniteOre.Of(__instance).Hit(__0);
        return false;
    }
}
[HarmonyPatch(typeof(MineRock5), "CheckSupport")]
internal static class FiniteOreNoCollapse
{
    /// <summary>
    /// Matching MineRock5 rocks skip support checks, so their parts do not fall away.
    /// </summary>
    private static bool Prefix(MineRock5 __instance) => !FiniteOre.Matches(__instance);
}

[HarmonyPatch(typeof(Beacon), nameof(Beacon.FindClosestBeaconInRange))]
internal static class ExhaustedSilverFinder
{
    private static readonly List<Beacon> candidates = new();
    private static bool Empty(Beacon beacon)
        => beacon && (beacon.GetComponentInParent<MineRock5>() ?? (Component)beacon.GetComponentInParent<Destructible>()) is { } rock && FiniteOre.Matches(rock) && FiniteOre.Of(rock).Remaining == 0;
    /// <summary>
    /// Acts only when the game picked an exhausted deposit. It then takes the nearest beacon in
    /// range that is not exhausted, or null if there is none. Checking Remaining may set up a
    /// reserve as a side effect.
    /// </summary>
    private static void Postfix(Vector3 __0, ref Beacon __result)
    {
        if (!Plugin.Ready || !Empty(__result)) return;
        candidates.Clear(); Beacon.FindBeaconsInRange(__0, candidates);
        __result = null; var best = float.MaxValue;
        foreach (var beacon in candidates)
        {
            if (!beacon || Empty(beacon)) continue;
            var distance = (beacon.transform.position - __0).sqrMagnitude;
            if (distance < best) { best = distance; __result = beacon; }
        }
        candidates.Clear();
    }
}

public static class HarvestToolRules
{
    /// <summary>
    /// A tool wins on higher damage, or on equal damage with a higher tier; e.g. 30 damage at tier
    /// 3 beats 30 at tier 2.
    /// </summary>
    public static bool Better(float damage, int tier, int requiredTier, bool usable, float bestDamage, int bestTier)
        => usable && damage > 0f && tier >= requiredTier && (damage > bestDamage || damage == bestDamage && tier > bestTier);
}
