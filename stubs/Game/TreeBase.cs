// Stand-in for the game's TreeBase class (host): a standing tree with health kept in its ZDO; felling spawns its log.
using UnityEngine;

public class TreeBase : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public int m_minToolTier;
    public GameObject m_logPrefab;
    private ZNetView m_nview;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Awake() => m_nview = GetComponent<ZNetView>();

    public float GetHealth() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;

    /// <summary>
    /// This stub subtracts only the chop and plain damage of the hit, with no damage modifiers or
    /// hit effects, unlike the game's TreeBase.
    /// </summary>
    public void Damage(HitData hit)
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || !hit.CheckToolTier(m_minToolTier)) return;
        float health = GetHealth() - hit.m_damage.m_chop - hit.m_damage.m_damage;
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health > 0f) return;
        if (m_logPrefab) Instantiate(m_logPrefab, transform.position, transform.rotation);
        ZNetScene.instance.Destroy(gameObject);
    }

    public DestructibleType GetDestructibleType() => DestructibleType.Tree;
}
