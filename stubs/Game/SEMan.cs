// Stand-in for the game's SEMan class (host): the status effects on one character, added by hash or template, ticked, expired, and the stat modifiers they give.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class SEMan
{
    public static int s_statusEffectCampFire = "CampFire".GetStableHashCode();
    public static int s_statusEffectShelter = "Shelter".GetStableHashCode();
    public Character m_character;
    public ZNetView m_nview;
    public List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character, ZNetView nview = null) { m_character = character; m_nview = nview; }

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect existing = GetStatusEffect(nameHash);
        if (existing) { if (resetTime) existing.ResetTime(); return existing; }
        StatusEffect template = ObjectDB.instance ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return template ? AddStatusEffect(template, resetTime, itemLevel, skillLevel) : null;
    }

    /// <summary>
    /// itemLevel, skillLevel and worldLevel are ignored in this stub; the game's class passes the
    /// item and skill levels on to the new effect.
    /// </summary>
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int worldLevel = -1)
    {
        if (!statusEffect) return null;
        StatusEffect existing = GetStatusEffect(statusEffect.NameHash());
        if (existing) { if (resetTime) existing.ResetTime(); return existing; }
        StatusEffect clone = Object.Instantiate(statusEffect);
        clone.name = statusEffect.name;
        m_statusEffects.Add(clone);
        clone.Setup(m_character);
        return clone;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        StatusEffect effect = GetStatusEffect(nameHash);
        if (!effect) return false;
        m_statusEffects.Remove(effect);
        effect.Stop();
        return true;
    }

    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash);

    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(se => se && se.NameHash() == nameHash);

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    public void GetHUDStatusEffects(List<StatusEffect> effects)
    {
        foreach (StatusEffect effect in m_statusEffects) if (effect && effect.m_icon) effects.Add(effect);
    }

    // Ticks every effect and drops those whose time ran out.
    public void Update(float dt)
    {
        for (int i = m_statusEffects.Count - 1; i >= 0; i--)
        {
            if (i >= m_statusEffects.Count) continue;
            StatusEffect effect = m_statusEffects[i];
            if (!effect) { m_statusEffects.RemoveAt(i); continue; }
            effect.UpdateStatusEffect(dt);
            if (effect.IsDone()) { m_statusEffects.Remove(effect); effect.Stop(); }
        }
    }

    IEnumerable<SE_Stats> Stats() { foreach (StatusEffect effect in m_statusEffects) if (effect is SE_Stats stats && stats) yield return stats; }

    public void ApplyArmorMods(ref float armor) { foreach (SE_Stats s in Stats()) armor += s.m_addArmor; }
    public void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true)
    {
        foreach (SE_Stats s in Stats()) staminaUse += baseStaminaUse * s.m_attackStaminaUseModifier;
        if (minZero && staminaUse < 0f) staminaUse = 0f;
    }
    public void ModifyEitrRegen(ref float eitrMultiplier) { foreach (SE_Stats s in Stats()) eitrMultiplier *= s.m_eitrRegenMultiplier; }
    public void ModifyStaminaRegen(ref float staminaMultiplier) { foreach (SE_Stats s in Stats()) staminaMultiplier *= s.m_staminaRegenMultiplier; }
    public void ModifyMaxCarryWeight(float baseLimit, ref float limit) { foreach (SE_Stats s in Stats()) limit += s.m_addMaxCarryWeight; }
    public void ModifyRaiseSkill(Skills.SkillType skill, ref float multiplier)
    {
        foreach (SE_Stats s in Stats()) if (s.m_raiseSkill == skill) multiplier += s.m_raiseSkillModifier;
    }
    public void ModifySkillLevel(Skills.SkillType skill, ref float level)
    {
        foreach (SE_Stats s in Stats()) if (s.m_skillLevel == skill) level += s.m_skillLevelModifier;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir, bool minZero = true)
    {
        foreach (SE_Stats s in Stats()) drain += baseDrain * s.m_runStaminaDrainModifier;
        if (minZero && drain < 0f) drain = 0f;
    }
    public void ModifyStealth(float baseStealth, ref float stealth) { foreach (SE_Stats s in Stats()) stealth += baseStealth * s.m_stealthModifier; }
}
