// Stand-in for the game's TreeLog class (host): a felled log with health kept in its ZDO; destroyed when chopped through.
using UnityEngine;

public class TreeLog : MonoBehaviour, IDestructible
{
    public float m_health = 60f;
    public int m_minToolTier;
    public GameObject[] m_subLogs = new GameObject[0];
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public float GetHealth() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;

    public void Damage(HitData hit)
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || !hit.CheckToolTier(m_minToolTier)) return;
        float health = GetHealth() - hit.m_damage.m_chop - hit.m_damage.m_damage;
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f) Destroy();
    }

    // Splits into the sub logs (if any) and removes this log.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Destroy()
    {
        foreach (var log in m_subLogs) if (log) Instantiate(log, transform.position, transform.rotation);
        if (ZNetScene.instance && m_nview && m_nview.IsValid()) ZNetScene.instance.Destroy(gameObject);
        else UnityEngine.Object.Destroy(gameObject);
    }

    public DestructibleType GetDestructibleType() => DestructibleType.Tree;
}
