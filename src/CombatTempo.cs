/*
 * Maps skill levels to combat timing and odds, and picks the best weapon a player-side humanoid
 * carries. Ranged wins in ranged posture, then melee, then a one-handed chopping axe.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimSquad;

public static class CombatTempo
{
    static float Skill(float value) { return Math.Max(0f, Math.Min(100f, value)); }
    /// <summary>
    /// Example: a 2 s baseline at combat 100 gives 2 / 1.8 ≈ 1.11 s; the interval never drops below
    /// 0.9 s.
    /// </summary>
    public static float AttackInterval(float baseline, float combat) { return Math.Max(0.9f, baseline / (1f + Skill(combat) * 0.008f)); }
    public static float GuardDelay(float defense) { return 0.3f - Skill(defense) * 0.002f; }
    /// <summary>
    /// From level 0 to 100, guard delay falls from 0.3 to 0.1 s and guard chance rises from 0.8 to
    /// 0.98.
    /// </summary>
    public static float GuardChance(float defense) { return 0.8f + Skill(defense) * 0.0018f; }
    public static float PerfectChance(float blocking)
    {
        var level = Skill(blocking) / 100f;
        // Cubic curve: 2 % at level 0, 13 % at 50 and 90 % at 100.
        return 0.02f + 0.88f * level * level * level;
    }
}

static class CombatWeapon
{
    static float CombatDamage(ItemDrop.ItemData item)
    {
        var damage = item.GetDamage();
        // Chop and pickaxe damage are left out of the combat total.
        return damage.GetTotalDamage() - damage.m_chop - damage.m_pickaxe;
    }

    internal static bool Equip(Humanoid actor, bool rangedOnly = false)
    {
        if (!HumanFactions.PlayerSide(actor)) return true;
        var ranged = CombatPosture.Ranged(actor);
        var current = actor.GetCurrentWeapon();
        ItemDrop.ItemData choice = null, melee = null, chop = null;
        var bestRanged = 0f; var bestMelee = 0f; var bestChop = 0f;
        foreach (var item in actor.GetInventory().GetAllItems()) {
            var shared = item.m_shared; var attack = shared.m_attack;
            if (!item.IsWeapon() || attack == null || string.IsNullOrEmpty(attack.m_attackAnimation) ||
                shared.m_skillType == Skills.SkillType.Pickaxes || (shared.m_useDurability && item.m_durability <= 0f)) continue;
            // Ranged weapons are skipped unless the ranged posture is on; with rangedOnly and that
            // posture, melee weapons are skipped too.
            var isRanged = RangedCombat.IsRangedWeapon(item); if ((isRanged && !ranged) || (!isRanged && rangedOnly && ranged)) continue;
            ItemDrop.ItemData ammo = null;
            if (!string.IsNullOrEmpty(shared.m_ammoType)) {
                ammo = actor.GetAmmoItem();
                // Uses the equipped ammo if it fits, else the first matching ammo in the
                // inventory; a weapon with no ammo is skipped.
                if (ammo?.m_shared.m_ammoType != shared.m_ammoType) ammo = actor.GetInventory().GetAllItems().FirstOrDefault(candidate =>
                    candidate.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo && candidate.m_shared.m_ammoType == shared.m_ammoType);
                if (ammo == null) continue;
            }
            var damage = CombatDamage(item) + (ammo == null ? 0f : CombatDamage(ammo));
            if (isRanged) { if (damage > bestRanged || (damage == bestRanged && item == current)) { bestRanged = damage; choice = item; } continue; }
            if (shared.m_skillType == Skills.SkillType.Axes && shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon && shared.m_damages.m_chop > 0f) { if (damage > bestChop) { bestChop = damage; chop = item; } continue; }
            // Ties favor the current weapon, so an equal option causes no re-equip; zero-damage
            // melee items never win.
            if (damage > bestMelee || (damage > 0f && damage == bestMelee && item == current)) { bestMelee = damage; melee = item; }
        }
        choice = choice ?? melee ?? chop;
        if (choice != null) return choice == current || actor.EquipItem(choice, false);
        // With nothing usable, a held ranged weapon or pickaxe is put away, unless rangedOnly was
        // asked in ranged posture.
        if (!rangedOnly || !ranged) { if (RangedCombat.IsRangedWeapon(current) || current != null && current.m_shared.m_skillType == Skills.SkillType.Pickaxes) actor.UnequipItem(current, false); }
        return true;
    }
}
