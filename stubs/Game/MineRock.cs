// Stand-in for the game's MineRock class (host): a single-piece rock that breaks into drops when its health runs out.
using UnityEngine;

public class MineRock : MonoBehaviour, IDestructible
{
    public float m_health = 50f;
    public int m_minToolTier;
    public HitData.DamageModifiers m_damageModifiers;
    public DropTable m_dropItems = new DropTable();
    public EffectList m_hitEffect = new EffectList();

    public DestructibleType GetDestructibleType() => DestructibleType.Default;

    public void Damage(HitData hit)
    {
        if (hit == null || m_health <= 0f || !hit.CheckToolTier(m_minToolTier)) return;
        hit.ApplyResistance(m_damageModifiers, out _);
        float damage = hit.GetTotalDamage();
        if (damage <= 0f) return;
        m_hitEffect.Create(hit.m_point, Quaternion.identity, null, 1f, -1, ZDOID.None);
        m_health -= damage;
        if (m_health > 0f) return;
        MineRock5.SpawnDrops(m_dropItems, transform.position);
        Destroy(gameObject);
    }
}
