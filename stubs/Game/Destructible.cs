// Stand-in for the game's Destructible class (host): a breakable object with health, tool tier and a spawn on break.
using UnityEngine;

public class Destructible : MonoBehaviour, IDestructible
{
    public float m_health = 10f;
    public int m_minToolTier;
    public DestructibleType m_destructibleType = DestructibleType.Default;
    public HitData.DamageModifiers m_damages;
    public GameObject m_spawnWhenDestroyed;
    public bool m_destroyed;

    public DestructibleType GetDestructibleType() => m_destructibleType;

    /// <summary>
    /// This stub applies the hit at once, while the game's Destructible sends it as an RPC to the
    /// owning peer.
    /// </summary>
    public void Damage(HitData hit)
    {
        if (m_destroyed || hit == null || !hit.CheckToolTier(m_minToolTier)) return;
        hit.ApplyResistance(m_damages, out _);
        m_health -= hit.GetTotalDamage();
        if (m_health <= 0f) Break();
    }

    public void Break()
    {
        m_destroyed = true;
        if (m_spawnWhenDestroyed) Instantiate(m_spawnWhenDestroyed, transform.position, transform.rotation);
        ZNetView view = GetComponent<ZNetView>();
        if (view && view.IsValid() && ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}
