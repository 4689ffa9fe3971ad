/*
 * Outfits a SquadAgent's body from tables with eight rows, indexed by equipment tier 0..7, and
 * picks a patrol member's role from faction, slot and tier. Equip reads tier, role and world slot
 * from the body's ZDO. It then hands out armor, a cape, a weapon, and either ammunition or a
 * shield through Give, which clones a prefab's item data into the inventory and can equip it. Pick
 * draws one name at random from a tier's row. If the chosen weapon cannot be given, a sword of the
 * same tier is tried instead.
 */
using System;
using System.Linq;
using UnityEngine;

namespace ValheimSquad
{
    public static class FactionEquipment
    {
        /// <summary>
        /// Fixed cases come first: slot 0 of factions 2 and 4 and slot 2 of faction 1 are Heavy,
        /// and slot 1 of faction 7 is Merchant. At tier 5 or higher, slot 2 of factions 6, 8 and 10
        /// becomes a Mage half the time. Everything else falls to the slot-modulo rules below.
        /// </summary>
        public static PatrolRole Role(int faction, int slot, int tier)
        {
            bool archer = false;
            if (((faction == 2 || faction == 4) && slot == 0) || (faction == 1 && slot == 2)) return PatrolRole.Heavy;
            if (faction == 7 && slot == 1) return PatrolRole.Merchant;
            if (tier >= 5 && (faction == 6 || faction == 8 || faction == 10) && slot == 2 && UnityEngine.Random.value < 0.5f) return PatrolRole.Mage;
            // Slot arithmetic sets the archer share. For faction 3, slot % 3 != 1 makes slots 0,
            // 2, 3 and 5 archers and slots 1 and 4 guards. Factions 8 and 10 cycle Heavy, Guard,
            // Archer. The default rule makes slots 3, 7, 11 and so on archers.
            if (faction == 5) archer = slot % 2 != 0;
            else if (faction == 6) archer = slot % 2 != 0;
            else if (faction == 3) archer = slot % 3 != 1;
            else if (faction == 8 || faction == 10) { if (slot % 3 == 0) return PatrolRole.Heavy; archer = slot % 3 == 2; }
            else if (faction == 4) archer = slot % 5 == 4;
            else archer = slot % 4 == 3;
            return archer ? PatrolRole.Archer : PatrolRole.Guard;
        }

        /// <summary>
        /// Each row index is a tier. Rows with several names give a random choice, and some tiers
        /// repeat the previous tier's item.
        /// </summary>
        private static readonly string[][] Sword = { new[] { "SwordWood", "Club" }, new[] { "SwordBronze" }, new[] { "SwordIron" }, new[] { "SwordSilver" }, new[] { "SwordBlackmetal" }, new[] { "SwordMistwalker" }, new[] { "SwordNiedhogg" }, new[] { "SwordGold" } };
        private static readonly string[][] Blunt = { new[] { "Club", "MaceWood" }, new[] { "MaceBronze" }, new[] { "MaceIron" }, new[] { "MaceSilver" }, new[] { "MaceNeedle" }, new[] { "MaceNeedle" }, new[] { "MaceEldner" }, new[] { "MaceGold" } };
        private static readonly string[][] Axe = { new[] { "AxeStone", "AxeFlint" }, new[] { "AxeBronze" }, new[] { "AxeIron" }, new[] { "AxeIron" }, new[] { "AxeBlackMetal" }, new[] { "AxeJotunBane" }, new[] { "SwordNiedhogg" }, new[] { "AxeGold" } };
        private static readonly string[][] Spear = { new[] { "SpearFlint", "SpearWood" }, new[] { "SpearBronze" }, new[] { "SpearElderbark" }, new[] { "SpearWolfFang" }, new[] { "SpearWolfFang" }, new[] { "SpearCarapace" }, new[] { "SpearSplitner" }, new[] { "SpearGold" } };
        private static readonly string[][] Knife = { new[] { "KnifeFlint", "KnifeWood" }, new[] { "KnifeCopper" }, new[] { "KnifeChitin" }, new[] { "KnifeSilver" }, new[] { "KnifeBlackMetal" }, new[] { "KnifeSkollAndHati" }, new[] { "KnifeSkollAndHati" }, new[] { "KnifeGold" } };
        private static readonly string[][] Heavy = { new[] { "BattleaxeWood" }, new[] { "AtgeirBronze" }, new[] { "Battleaxe", "AtgeirIron" }, new[] { "BattleaxeCrystal" }, new[] { "BattleaxeBlackmetal", "AtgeirBlackmetal" }, new[] { "AtgeirHimminAfl" }, new[] { "BattleaxeSkullSplittur" }, new[] { "BattleaxeGold", "AtgeirGold" } };
        private static readonly string[][] Bow = { new[] { "Bow" }, new[] { "BowFineWood" }, new[] { "BowHuntsman" }, new[] { "BowDraugrFang" }, new[] { "BowDraugrFang" }, new[] { "BowSpineSnap" }, new[] { "BowAshlands" }, new[] { "BowGold" } };
        /// <summary>
        /// Arrow and Shield hold one name per tier and are indexed directly, with no random choice.
        /// </summary>
        private static readonly string[] Arrow = { "ArrowWood", "ArrowFlint", "ArrowIron", "ArrowObsidian", "ArrowNeedle", "ArrowCarapace", "ArrowCharred", "ArrowBloodGold" };
        private static readonly string[] Shield = { "ShieldWood", "ShieldBronzeBuckler", "ShieldBanded", "ShieldSilver", "ShieldBlackmetal", "ShieldCarapace", "ShieldFlametal", "ShieldGold" };
        private static readonly string[][] Cape = { new[] { "CapeDeerHide" }, new[] { "CapeTrollHide" }, new[] { "CapeWolf" }, new[] { "CapeWolf" }, new[] { "CapeLox", "CapeLinen" }, new[] { "CapeWolf", "CapeLox", "CapeLinen" }, new[] { "CapeAsh" }, new[] { "CapeDeepNorth" } };
        private static readonly string[][] Light = { new[] { "ArmorLeatherChest", "ArmorLeatherLegs", "HelmetLeather" }, new[] { "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs", "HelmetTrollLeather" }, new[] { "ArmorRootChest", "ArmorRootLegs", "HelmetRoot" }, new[] { "ArmorFenringChest", "ArmorFenringLegs", "HelmetFenring" }, new[] { "ArmorWolfChest", "ArmorWolfLegs", "HelmetDrake" }, new[] { "ArmorCarapaceChest", "ArmorCarapaceLegs", "HelmetCarapace" }, new[] { "ArmorAshlandsMediumChest", "ArmorAshlandsMediumlegs", "HelmetAshlandsMediumHood" }, new[] { "ArmorDeepNorthMediumChest", "ArmorDeepNorthMediumlegs", "HelmetDNMediumHood" } };
        private static readonly string[][] Armor = { new[] { "ArmorRagsChest", "ArmorRagsLegs", "HelmetLeather" }, new[] { "ArmorBronzeChest", "ArmorBronzeLegs", "HelmetBronze" }, new[] { "ArmorIronChest", "ArmorIronLegs", "HelmetIron" }, new[] { "ArmorWolfChest", "ArmorWolfLegs", "HelmetDrake" }, new[] { "ArmorPaddedCuirass", "ArmorPaddedGreaves", "HelmetPadded" }, new[] { "ArmorCarapaceChest", "ArmorCarapaceLegs", "HelmetCarapace" }, new[] { "ArmorFlametalChest", "ArmorFlametalLegs", "HelmetFlametal" }, new[] { "ArmorDeepNorthHeavyChest", "ArmorDeepNorthHeavylegs", "HelmetDNHeavy" } };
        /// <summary>
        /// tier must lie in 0..7. Random.Range with int bounds excludes the upper bound, so each
        /// name in the row is equally likely.
        /// </summary>
        private static string Pick(string[][] list, int tier) { var names = list[tier]; return names[UnityEngine.Random.Range(0, names.Length)]; }
        /// <summary>
        /// Returns null when the prefab or its ItemDrop is missing, which is also logged, or when
        /// the inventory rejects the item. Quality is clamped to 1..m_maxQuality, and count is
        /// capped at the item's max stack size. The item starts at full durability.
        /// </summary>
        private static ItemDrop.ItemData Give(Humanoid actor, string name, int quality = 1, int count = 1, bool equip = true)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(name);
            ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (!drop) { Plugin.Instance?.LogMissingEquipment(name); return null; }
            var item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_quality = Mathf.Clamp(quality, 1, item.m_shared.m_maxQuality);
            item.m_stack = Mathf.Min(count, item.m_shared.m_maxStackSize);
            item.m_durability = item.GetMaxDurability();
            if (!actor.GetInventory().AddItem(item)) return null;
            if (equip) actor.EquipItem(item, false);
            return item;
        }
        public static void Equip(SquadAgent agent)
        {
            Humanoid actor = agent.Body;
            ZDO zdo = actor.GetComponent<ZNetView>().GetZDO();
            // A missing key reads as 0. Clamping to 0..7 keeps every tier-indexed table lookup in
            // range.
            int faction = agent.FactionId, tier = Mathf.Clamp(zdo.GetInt("vs_equipment_tier", 0), 0, 7), legacy = zdo.GetInt("vs_patrol_role", 0);
            // A stored role of 3 is read as role 1 and written back, so the ZDO holds the new
            // value on later calls.
            PatrolRole role = (PatrolRole)(legacy == 3 ? 1 : legacy);
            if (legacy == 3) zdo.Set("vs_patrol_role", (int)role);
            // The body in world slot 0 gets quality 2 items, and every other body gets quality 1.
            int quality = zdo.GetInt("vs_world_slot", 0) == 0 ? 2 : 1;
            bool light = role == PatrolRole.Archer || role == PatrolRole.Merchant || faction == 1 || faction == 4 || faction == 5 || faction == 6, mage = role == PatrolRole.Mage;
            // At tier 0, faction 4 swaps the light set for the heavy Armor row 0 half the time.
            string[] armor = (light ? Light : Armor)[tier]; if (faction == 4 && tier == 0 && UnityEngine.Random.value < 0.5f) armor = Armor[0];
            // Branch order matters. RootCult always wears the tier-2 Light set whatever its tier
            // or role. Fogmen get no armor. Mages get a mage set chosen by tier: 7, 6 or below.
            // Everyone else gets the chosen row, where faction 4 keeps each helmet only when
            // Random.value >= 0.7, a 30% chance.
            if (faction == FactionRules.RootCult) foreach (string name in Light[2]) Give(actor, name, quality);
            else if (faction != FactionRules.Fogmen && mage) foreach (string name in tier >= 7 ? new[] { "ArmorDeepNorthMageChest", "ArmorDeepNorthMagelegs", "HelmetDNMage" } : tier >= 6 ? new[] { "ArmorMageChest_Ashlands", "ArmorMageLegs_Ashlands", "HelmetMage_Ashlands" } : new[] { "ArmorMageChest", "ArmorMageLegs", "HelmetMage" }) Give(actor, name, quality);
            else if (faction != FactionRules.Fogmen) foreach (string name in armor) if (faction != 4 || !name.StartsWith("Helmet") || UnityEngine.Random.value >= 0.7f) Give(actor, name, role == PatrolRole.Merchant ? 1 : quality);
            // Deep-north mages and tier-6 archers or merchants get fixed capes; others draw from
            // the Cape row. Minor factions get no cape at all.
            string cape = mage && tier == 7 ? "CapeDeepNorthMage" : (role == PatrolRole.Archer || role == PatrolRole.Merchant) && tier == 6 ? "CapeAsksvin" : Pick(Cape, tier);
            if (!FactionRules.Minor(faction)) Give(actor, cape, role == PatrolRole.Merchant ? 1 : quality);
            string weapon;
            // Below tier 6 a mage gets a fireball or ice-shards staff with equal chance.
            if (mage) weapon = tier >= 7 ? "StaffFrostOrbs" : tier >= 6 ? "StaffLightning" : UnityEngine.Random.value < 0.5f ? "StaffFireball" : "StaffIceShards";
            else if (role == PatrolRole.Archer)
            {
                // Only factions 3 and 6 at tier 5 or higher may switch to a crossbow, at 50%. The
                // matching bolts, or the tier's arrows, are added as 50 unequipped quality-1
                // ammunition.
                bool crossbow = tier >= 5 && (faction == 3 || faction == 6) && UnityEngine.Random.value < 0.5f;
                weapon = crossbow ? tier >= 7 ? "CrossbowGold" : tier >= 6 ? "CrossbowRipper" : "CrossbowArbalest" : Pick(Bow, tier);
                Give(actor, crossbow ? tier >= 7 ? "BoltBloodGold" : tier >= 6 ? "BoltCharred" : "BoltCarapace" : Arrow[tier], 1, 50, false);
            }
            else if (role == PatrolRole.Heavy) weapon = Pick(Heavy, tier);
            else if (role == PatrolRole.Merchant) weapon = Pick(faction == 5 ? Spear : Knife, tier);
            else
            {
                // A faction-specific group of weapon tables is chosen. One table is then taken
                // uniformly, and one name from its tier row. Factions without a case, such as 1, 4
                // and 5, use Blunt, Axe or Spear.
                string[][][] melee = faction == FactionRules.RootCult ? new[] { Blunt, Spear, Sword } : faction == 6 ? new[] { Sword, Knife } : faction == 2 || faction == 7 ? new[] { Sword, Spear } : faction == 10 ? new[] { Axe, Sword } : faction == 9 ? new[] { Blunt, Spear, Sword } : faction == 3 ? new[] { Spear, Sword } : new[] { Blunt, Axe, Spear };
                weapon = Pick(melee[UnityEngine.Random.Range(0, melee.Length)], tier);
                if (!FactionRules.Minor(faction)) Give(actor, Shield[tier], quality);
            }
            // If the weapon prefab is missing or the inventory refuses it, a same-tier sword is
            // tried as a fallback.
            if (Give(actor, weapon, quality) == null) Give(actor, Pick(Sword, tier), quality);
        }
    }
}
