// Stand-in for the game's WearNTear class (host): a building piece's health, kept in its ZDO, with repair, damage and removal.
using System.Collections.Generic;
using UnityEngine;

public class WearNTear : MonoBehaviour, IDestructible
{
    public static bool m_randomInitialDamage;
    private static readonly List<WearNTear> s_allInstances = new List<WearNTear>();
    public float m_health = 100f;
    public bool m_noRoofWear = true;
    public bool m_noSupportWear = true;
    public float m_lastHighlight = -1f;
    private ZNetView m_nview;
    private float m_localHealth = -1f;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_allInstances.Add(this);
        if (m_randomInitialDamage && m_nview && m_nview.IsValid() && m_nview.IsOwner() && m_nview.GetZDO().GetFloat(ZDOVars.s_health, -1f) < 0f)
            SetHealth(m_health * Random.Range(0.1f, 0.6f));
    }

    private void OnDestroy() => s_allInstances.Remove(this);

    public static List<WearNTear> GetAllInstances() => s_allInstances;

    public float GetHealth()
    {
        if (m_nview && m_nview.IsValid()) return m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health);
        return m_localHealth < 0f ? m_health : m_localHealth;
    }

    private void SetHealth(float health)
    {
        health = Mathf.Clamp(health, 0f, m_health);
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_health, health);
        else m_localHealth = health;
    }

    public float GetHealthPercentage() => m_health > 0f ? Mathf.Clamp01(GetHealth() / m_health) : 0f;

    public void Highlight() => m_lastHighlight = Time.time;

    public bool Repair()
    {
        if (GetHealth() >= m_health) return false;
        SetHealth(m_health);
        return true;
    }

    /// <summary>
    /// This stub takes the hit's whole total damage with no resistances or support checks, unlike
    /// the game's WearNTear.
    /// </summary>
    public void Damage(HitData hit)
    {
        if (m_nview && m_nview.IsValid() && !m_nview.IsOwner()) return;
        SetHealth(GetHealth() - hit.GetTotalDamage());
        if (GetHealth() <= 0f) Remove(false);
    }

    public DestructibleType GetDestructibleType() => DestructibleType.Default;

    // Removes the piece: drops its resources unless blocked, then destroys it through ZNetScene.
    public void Remove(bool blockDrop = false)
    {
        if (m_nview && m_nview.IsValid() && !m_nview.IsOwner()) return;
        var piece = GetComponent<Piece>();
        if (piece && !blockDrop) piece.DropResources();
        if (ZNetScene.instance && m_nview && m_nview.IsValid()) ZNetScene.instance.Destroy(gameObject);
        else UnityEngine.Object.Destroy(gameObject);
    }
}
