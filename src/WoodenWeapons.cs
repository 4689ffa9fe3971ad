/*
 * Rebalances the game's wooden weapons from a fixed table of costs and damage and gives each one a
 * workbench recipe. Register runs after ObjectDB.Awake, ObjectDB.CopyOtherDB and ZNetScene.Awake.
 * It needs both ObjectDB and ZNetScene.instance, so whichever of them is ready last completes the
 * work. Running it again overwrites the same values and reuses the same recipe.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace ValheimSquad;

[HarmonyPatch]
internal static class WoodenWeaponRecipes
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(ObjectDB), nameof(ObjectDB.Awake));
        yield return AccessTools.Method(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB));
    }

    private static void Postfix(ObjectDB __instance) => WoodenWeapons.Register(__instance);
}

[HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
internal static class WoodenWeaponsSceneReady
{
    private static void Postfix() => WoodenWeapons.Register(ObjectDB.instance);
}

public static class WoodenWeapons
{
    /// <summary>
    /// One table row holds the item id, the Wood, Resin and LeatherScraps costs, the base damage,
    /// the damage added per upgrade level, and the single damage type dealt.
    /// </summary>
    private sealed class Definition
    {
        public string Id;
        public int Wood, Resin, Leather;
        public float Damage, Upgrade;
        public HitData.DamageType Type;
        public Definition(string id, int wood, int resin, int leather, float damage, float upgrade, HitData.DamageType type)
        {
            Id = id;
            Wood = wood;
            Resin = resin;
            Leather = leather;
            Damage = damage;
            Upgrade = upgrade;
            Type = type;
        }
    }

    private static readonly Definition[] Items =
    {
        new("KnifeWood", 4, 2, 0, 6f, 1f, HitData.DamageType.Pierce),
        new("SwordWood", 8, 2, 0, 10f, 2f, HitData.DamageType.Slash),
        new("AxeWood", 6, 2, 0, 10f, 2f, HitData.DamageType.Slash),
        new("MaceWood", 8, 2, 0, 12f, 2f, HitData.DamageType.Blunt),
        new("SpearWood", 8, 2, 0, 14f, 2f, HitData.DamageType.Pierce),
        new("AtgeirWood", 12, 4, 2, 16f, 3f, HitData.DamageType.Pierce),
        new("BattleaxeWood", 14, 4, 2, 20f, 3f, HitData.DamageType.Slash),
        new("THSwordWood", 14, 4, 2, 20f, 3f, HitData.DamageType.Slash),
        new("SledgeWood", 16, 4, 2, 16f, 3f, HitData.DamageType.Blunt)
    };

    /// <summary>
    /// Puts the amount into exactly one of pierce, slash or blunt. Any other type is treated as
    /// blunt.
    /// </summary>
    private static HitData.DamageTypes Damage(HitData.DamageType type, float amount)
    {
        HitData.DamageTypes result = default;
        if (type == HitData.DamageType.Pierce)
            result.m_pierce = amount;
        else if (type == HitData.DamageType.Slash)
            result.m_slash = amount;
        else
            result.m_blunt = amount;
        return result;
    }

    public static void Register(ObjectDB db)
    {
        if (!db || !ZNetScene.instance)
            return;
        CraftingStation workbench = ZNetScene.instance.GetPrefab("piece_workbench")?.GetComponent<CraftingStation>();
        ItemDrop wood = db.GetItemPrefab("Wood")?.GetComponent<ItemDrop>();
        ItemDrop resin = db.GetItemPrefab("Resin")?.GetComponent<ItemDrop>();
        ItemDrop leather = db.GetItemPrefab("LeatherScraps")?.GetComponent<ItemDrop>();
        if (!workbench || !wood || !resin || !leather)
            return;
        foreach (Definition definition in Items)
        {
            ItemDrop item = db.GetItemPrefab(definition.Id)?.GetComponent<ItemDrop>();
            if (!item)
            {
                // Missing items are logged and skipped so the remaining weapons still register.
                Plugin.Instance?.LoggerWarningWooden(definition.Id);
                continue;
            }
            ItemDrop.ItemData.SharedData shared = item.m_itemData.m_shared;
            HitData.DamageTypes damages = Damage(definition.Type, definition.Damage);
            // The table replaces combat damage only. Chop and pickaxe values are carried over from
            // the item, so tool use is unchanged.
            damages.m_chop = shared.m_damages.m_chop;
            damages.m_pickaxe = shared.m_damages.m_pickaxe;
            shared.m_damages = damages;
            HitData.DamageTypes upgrade = Damage(definition.Type, definition.Upgrade);
            upgrade.m_chop = shared.m_damagesPerLevel.m_chop;
            upgrade.m_pickaxe = shared.m_damagesPerLevel.m_pickaxe;
            shared.m_damagesPerLevel = upgrade;
            // Allows upgrades up to quality 4, with 50 extra durability per level.
            shared.m_maxQuality = 4;
            shared.m_durabilityPerLevel = 50f;
            // Gathers every recipe for this item, matched by prefab name. The first is kept and
            // rewritten and the extras are removed. If none exist, one is created, so only one
            // matching recipe is left.
            List<Recipe> recipes = db.m_recipes.Where(r => r && r.m_item && r.m_item.gameObject.name == definition.Id).ToList();
            Recipe recipe = recipes.FirstOrDefault();
            if (!recipe)
            {
                recipe = ScriptableObject.CreateInstance<Recipe>();
                recipe.name = "VS_Recipe_" + definition.Id;
                db.m_recipes.Add(recipe);
            }
            foreach (Recipe duplicate in recipes.Skip(1))
                db.m_recipes.Remove(duplicate);
            recipe.m_item = item;
            recipe.m_amount = 1;
            recipe.m_enabled = true;
            recipe.m_craftingStation = workbench;
            recipe.m_repairStation = workbench;
            recipe.m_minStationLevel = 1;
            recipe.m_requireOnlyOneIngredient = false;
            // Wood per level is half the base, rounded up, and resin per level is half, rounded
            // down. For example, AtgeirWood costs 12 wood plus 6 per level and 4 resin plus 2 per
            // level.
            List<Piece.Requirement> resources = new()
            {
                new Piece.Requirement { m_resItem = wood, m_amount = definition.Wood, m_amountPerLevel = (definition.Wood + 1) / 2, m_recover = true },
                new Piece.Requirement { m_resItem = resin, m_amount = definition.Resin, m_amountPerLevel = definition.Resin / 2, m_recover = true }
            };
            // Only rows with a LeatherScraps cost get a leather line, at 1 per level.
            if (definition.Leather > 0)
                resources.Add(new Piece.Requirement { m_resItem = leather, m_amount = definition.Leather, m_amountPerLevel = 1, m_recover = true });
            recipe.m_resources = resources.ToArray();
        }
    }
}
