// Stand-in for the game's MineRock5 class (host): a rock made of hit areas, each with its own health, that drops ore as areas break.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Makes one hit area per child collider, each starting at m_health and saved under ZDO keys
/// health0, health1 and so on. A hit damages only the living area whose bounds lie nearest the hit
/// point, and an area at zero breaks, spawning drops at its centre. After each damaging hit, any
/// raised area with no living area just below it also breaks. The object is destroyed once all
/// areas are dead.
/// </summary>
public class MineRock5 : MonoBehaviour, IDestructible
{
    [Serializable]
    public class HitArea
    {
        public Collider m_collider;
        public float m_health;
    }

    public float m_health = 100f;
    public int m_minToolTier;
    public HitData.DamageModifiers m_damageModifiers;
    public DropTable m_dropItems = new DropTable();
    public EffectList m_hitEffect = new EffectList();
    public List<HitArea> m_hitAreas = new List<HitArea>();
    ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_hitAreas.Clear();
        foreach (Collider collider in GetComponentsInChildren<Collider>()) m_hitAreas.Add(new HitArea { m_collider = collider, m_health = m_health });
        LoadHealth();
    }

    bool Stored => m_nview && m_nview.IsValid();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadHealth()
    {
        if (!Stored) return;
        for (int i = 0; i < m_hitAreas.Count; i++)
        {
            m_hitAreas[i].m_health = m_nview.GetZDO().GetFloat("health" + i, m_health);
            if (m_hitAreas[i].m_health <= 0f && m_hitAreas[i].m_collider) m_hitAreas[i].m_collider.gameObject.SetActive(false);
        }
    }

    void SaveHealth()
    {
        if (Stored) for (int i = 0; i < m_hitAreas.Count; i++) m_nview.GetZDO().Set("health" + i, m_hitAreas[i].m_health);
    }

    public DestructibleType GetDestructibleType() => DestructibleType.Default;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (hit == null || m_hitAreas.Count == 0 || !hit.CheckToolTier(m_minToolTier)) return;
        HitArea area = null;
        float best = float.MaxValue;
        foreach (HitArea candidate in m_hitAreas)
        {
            if (candidate.m_health <= 0f || !candidate.m_collider) continue;
            float distance = (candidate.m_collider.bounds.ClosestPoint(hit.m_point) - hit.m_point).sqrMagnitude;
            if (distance < best) { best = distance; area = candidate; }
        }
        if (area == null) return;
        hit.ApplyResistance(m_damageModifiers, out _);
        float damage = hit.GetTotalDamage();
        if (damage <= 0f) return;
        m_hitEffect.Create(hit.m_point, Quaternion.identity, null, 1f, -1, ZDOID.None);
        area.m_health -= damage;
        if (area.m_health <= 0f) Break(area);
        SaveHealth();
        CheckSupport();
    }

    void Break(HitArea area)
    {
        area.m_health = 0f;
        Vector3 point = area.m_collider ? area.m_collider.bounds.center : transform.position;
        if (area.m_collider) area.m_collider.gameObject.SetActive(false);
        SpawnDrops(m_dropItems, point);
        if (m_hitAreas.TrueForAll(a => a.m_health <= 0f)) Destroy(gameObject);
    }

    // An area that is off the ground and rests on no living area below it breaks.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckSupport()
    {
        bool changed = false;
        foreach (HitArea area in m_hitAreas)
        {
            if (area.m_health <= 0f || !area.m_collider) continue;
            Bounds bounds = area.m_collider.bounds;
            if (bounds.min.y <= transform.position.y + 0.5f) continue;
            bool supported = m_hitAreas.Exists(other => other != area && other.m_health > 0f && other.m_collider &&
                other.m_collider.bounds.max.y <= bounds.min.y + 0.1f && other.m_collider.bounds.Intersects(new Bounds(bounds.center - Vector3.up * 0.2f, bounds.size)));
            if (!supported) { Break(area); changed = true; }
        }
        if (changed) SaveHealth();
    }

    // Spawns what a roll of the drop table gives, each with its stack size.
    public static List<GameObject> SpawnDrops(DropTable table, Vector3 point)
    {
        List<GameObject> spawned = new List<GameObject>();
        if (table == null) return spawned;
        foreach (KeyValuePair<GameObject, int> drop in table.GetDropList())
        {
            if (!drop.Key) continue;
            GameObject item = Instantiate(drop.Key, point + Vector3.up * 0.3f, Quaternion.identity);
            ItemDrop itemDrop = item.GetComponent<ItemDrop>();
            if (itemDrop) itemDrop.m_itemData.m_stack = Mathf.Max(1, drop.Value);
            spawned.Add(item);
        }
        return spawned;
    }
}
