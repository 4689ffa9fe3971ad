// Stand-in for the game's SE_Stats class (host): a status effect carrying stat modifiers and healing over time.
using System.Runtime.CompilerServices;
using UnityEngine;

public class SE_Stats : StatusEffect
{
    public float m_healthUpFront;
    public float m_healthOverTime;
    public float m_healthOverTimeInterval = 5f;
    public float m_staminaRegenMultiplier = 1f;
    public float m_eitrRegenMultiplier = 1f;
    public float m_addMaxCarryWeight;
    public float m_addArmor;
    public float m_attackStaminaUseModifier;
    public float m_runStaminaDrainModifier;
    public float m_stealthModifier;
    public Skills.SkillType m_raiseSkill = Skills.SkillType.None;
    public float m_raiseSkillModifier;
    public Skills.SkillType m_skillLevel = Skills.SkillType.None;
    public float m_skillLevelModifier;
    float m_tickTimer;

    public override void Setup(Character character)
    {
        base.Setup(character);
        StartupEffects();
    }

    // Heals the up-front amount once when the effect starts.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartupEffects()
    {
        if (m_healthUpFront > 0f && m_character) m_character.Heal(m_healthUpFront, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (m_healthOverTime == 0f || !m_character) return;
        m_tickTimer += dt;
        if (m_tickTimer < m_healthOverTimeInterval) return;
        m_tickTimer -= m_healthOverTimeInterval;
        // This stub heals the whole m_healthOverTime on every interval; the game's class divides
        // that total over the effect's duration instead.
        m_character.Heal(m_healthOverTime, true);
    }
}
