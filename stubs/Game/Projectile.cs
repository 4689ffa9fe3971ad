// Stand-in for the game's Projectile class (host): a shot that flies under gravity and damages the first thing it hits.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// After Setup, each physics step spends lifetime, adds gravity and raycasts the move, ignoring the
/// owner's colliders; OnHit damages any IDestructible parent unless water is set, then destroys the
/// shot.
/// </summary>
public class Projectile : MonoBehaviour
{
    public HitData.DamageTypes m_damage;
    public float m_gravity;
    public float m_ttl = 4f;
    public Character m_owner;
    public Vector3 m_vel;
    public bool m_didHit;
    static readonly int s_hitMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "character", "character_net", "hitbox");

    public void Setup(Character owner, Vector3 velocity, HitData.DamageTypes damage)
    {
        m_owner = owner;
        m_vel = velocity;
        m_damage = damage;
    }

    void FixedUpdate()
    {
        if (m_didHit) return;
        float dt = Time.fixedDeltaTime;
        m_ttl -= dt;
        if (m_ttl <= 0f) { Destroy(gameObject); return; }
        m_vel += Vector3.down * m_gravity * dt;
        Vector3 step = m_vel * dt;
        float distance = step.magnitude;
        if (distance > 0f && Physics.Raycast(transform.position, step / distance, out RaycastHit hit, distance, s_hitMask, QueryTriggerInteraction.Ignore)
            && !(m_owner && hit.collider.transform.IsChildOf(m_owner.transform)))
        {
            OnHit(hit.collider, hit.point, false, hit.normal);
            return;
        }
        transform.position += step;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        m_didHit = true;
        transform.position = hitPoint;
        IDestructible target = collider ? collider.GetComponentInParent<IDestructible>() : null;
        if (target != null && !water)
        {
            HitData hit = new HitData { m_damage = m_damage, m_point = hitPoint, m_dir = m_vel.normalized, m_ranged = true };
            hit.SetAttacker(m_owner);
            target.Damage(hit);
        }
        Destroy(gameObject);
    }
}
