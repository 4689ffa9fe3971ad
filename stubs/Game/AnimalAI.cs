// Stand-in for the game's AnimalAI class (host): an AI that runs from the nearest enemy it senses.
using UnityEngine;

public class AnimalAI : BaseAI
{
    public Character m_threat;
    public float m_fleeRange = 25f;

    public override bool UpdateAI(float dt)
    {
        base.UpdateAI(dt);
        if (m_threat && (m_threat.IsDead() || Vector3.Distance(m_threat.transform.position, transform.position) > m_fleeRange)) m_threat = null;
        if (!m_threat)
            foreach (Character other in Character.GetAllCharacters())
                if (other && !other.IsDead() && IsEnemy(m_character, other) && CanSenseTarget(other)) { m_threat = other; break; }
        if (!m_threat) { StopMoving(); return true; }
        Vector3 away = transform.position - m_threat.transform.position; away.y = 0f;
        MoveTowards(away.normalized, true);
        return true;
    }
}
