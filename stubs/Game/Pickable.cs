// Stand-in for the game's Pickable class (host): a plant or bush that gives its item once when picked and regrows after a while.
using UnityEngine;

/// <summary>
/// Picking spawns m_amount copies of m_itemPrefab once and stores the picked flag in the ZDO; it
/// regrows after m_respawnTimeMinutes, timed locally with Time.time.
/// </summary>
public class Pickable : MonoBehaviour, Hoverable, Interactable
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public string m_overrideName = "";
    public float m_respawnTimeMinutes;
    public bool m_picked;
    float m_pickedTime;
    ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview && m_nview.IsValid()) m_picked = m_nview.GetZDO().GetBool("picked", m_picked);
    }

    void Update()
    {
        if (m_picked && m_respawnTimeMinutes > 0f && Time.time - m_pickedTime > m_respawnTimeMinutes * 60f) SetPicked(false);
    }

    void SetPicked(bool picked)
    {
        m_picked = picked;
        m_pickedTime = Time.time;
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set("picked", picked);
    }

    public string GetHoverText() => GetHoverName();

    public string GetHoverName()
    {
        if (!string.IsNullOrEmpty(m_overrideName)) return m_overrideName;
        ItemDrop drop = m_itemPrefab ? m_itemPrefab.GetComponent<ItemDrop>() : null;
        return drop ? drop.m_itemData.m_shared.m_name : name;
    }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || m_picked || !m_itemPrefab) return false;
        SetPicked(true);
        for (int i = 0; i < m_amount; i++) Instantiate(m_itemPrefab, transform.position + Vector3.up * 0.2f, Quaternion.identity);
        return true;
    }
}
