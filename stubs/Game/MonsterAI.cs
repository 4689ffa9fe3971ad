// Stand-in for the game's MonsterAI class (host): an AI that picks the nearest enemy it senses, chases it and attacks, and turns on whoever hurts it.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// While it has no target it rescans every m_updateTargetInterval for the nearest living enemy it
/// can sense. It chases a target it can see or hear and attacks within the weapon's AI range, or 2
/// without one; otherwise it walks to the last known position. Any enemy that hurts it becomes its
/// target. m_targetStatic is only ever cleared here, though the game's AI also attacks structures.
/// </summary>
public class MonsterAI : BaseAI
{
    public Character m_targetCreature;
    public StaticTarget m_targetStatic;
    public Vector3 m_lastKnownTargetPos;
    public bool m_beenAtLastPos = true;
    public float m_updateTargetInterval = 1f;
    float m_updateTargetTimer;

    protected override void Awake()
    {
        base.Awake();
        if (m_character) m_character.m_onDamaged += OnDamaged;
    }

    public override Character GetTargetCreature() => m_targetCreature;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDamaged(float damage, Character attacker)
    {
        if (damage <= 0f || !attacker || !IsEnemy(m_character, attacker)) return;
        m_targetCreature = attacker;
        m_targetStatic = null;
        SetAlerted(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTarget(Humanoid humanoid, float dt, out bool canHearTarget, out bool canSeeTarget)
    {
        canHearTarget = canSeeTarget = false;
        m_updateTargetTimer -= dt;
        if (m_targetCreature && m_targetCreature.IsDead()) m_targetCreature = null;
        if (!m_targetCreature && m_updateTargetTimer <= 0f)
        {
            m_updateTargetTimer = m_updateTargetInterval;
            float best = float.MaxValue;
            foreach (Character other in Character.GetAllCharacters())
            {
                if (!other || other == m_character || other.IsDead() || !IsEnemy(m_character, other) || !CanSenseTarget(other)) continue;
                float distance = Vector3.Distance(other.transform.position, transform.position);
                if (distance < best) { best = distance; m_targetCreature = other; }
            }
        }
        if (!m_targetCreature) return;
        canSeeTarget = CanSeeTarget(m_targetCreature);
        canHearTarget = CanHearTarget(transform, m_hearRange, m_targetCreature);
        if (canSeeTarget || canHearTarget) { m_lastKnownTargetPos = m_targetCreature.transform.position; m_beenAtLastPos = false; SetAlerted(true); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool UpdateAI(float dt)
    {
        base.UpdateAI(dt);
        Humanoid humanoid = m_character as Humanoid;
        UpdateTarget(humanoid, dt, out bool canHearTarget, out bool canSeeTarget);
        if (m_targetCreature && (canHearTarget || canSeeTarget))
        {
            ItemDrop.ItemData weapon = humanoid ? humanoid.GetCurrentWeapon() : null;
            float range = weapon != null && weapon.m_shared.m_aiAttackRange > 0f ? weapon.m_shared.m_aiAttackRange : 2f;
            if (MoveTo(dt, m_targetCreature.transform.position, range, true) && humanoid)
            {
                m_character.SetLookDir(m_targetCreature.transform.position - transform.position);
                humanoid.StartAttack(m_targetCreature, false);
            }
            return true;
        }
        if (!m_beenAtLastPos && MoveTo(dt, m_lastKnownTargetPos, 1f, true)) m_beenAtLastPos = true;
        else if (m_beenAtLastPos) StopMoving();
        return true;
    }
}
