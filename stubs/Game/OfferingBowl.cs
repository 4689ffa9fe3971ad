// Stand-in for the game's OfferingBowl class (host): an altar that summons its boss once the required offering is made, in the bowl or on nearby item stands.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// An offering only starts a timer, and Update spawns m_bossPrefab at the rotated offset when it
/// ends; no offering is taken until then. With item stands, interacting succeeds once every stand
/// within m_itemstandMaxRange holds anything. Otherwise using the boss item removes m_bossItems of
/// its name from the inventory.
/// </summary>
public class OfferingBowl : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_offerbowl";
    public ItemDrop m_bossItem;
    public int m_bossItems = 1;
    public GameObject m_bossPrefab;
    public bool m_useItemStands;
    public float m_itemstandMaxRange = 20f;
    public float m_spawnBossDelay = 5f;
    public Vector3 m_spawnOffset = new Vector3(0f, 0f, 5f);
    public GameObject m_spawnedBoss;
    float m_spawnTimer = -1f;

    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsBossSpawnQueued() => m_spawnTimer >= 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<ItemStand> FindItemStands()
    {
        List<ItemStand> stands = new List<ItemStand>();
        foreach (ItemStand stand in FindObjectsByType<ItemStand>(FindObjectsSortMode.None))
            if (stand && Vector3.Distance(stand.transform.position, transform.position) <= m_itemstandMaxRange) stands.Add(stand);
        return stands;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !user || IsBossSpawnQueued()) return false;
        if (m_useItemStands)
        {
            List<ItemStand> stands = FindItemStands();
            if (stands.Count > 0 && stands.TrueForAll(s => s.HaveAttachment())) { m_spawnTimer = m_spawnBossDelay; return true; }
            user.Message(MessageHud.MessageType.Center, "$msg_incompleteoffering");
            return false;
        }
        user.Message(MessageHud.MessageType.Center, m_bossItem ? "$msg_offerwrong" : "$msg_cantoffer");
        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_useItemStands || !m_bossItem || item == null || !user || IsBossSpawnQueued()) return false;
        string wanted = m_bossItem.m_itemData.m_shared.m_name;
        if (item.m_shared.m_name != wanted) { user.Message(MessageHud.MessageType.Center, "$msg_offerwrong"); return false; }
        Inventory inventory = user.GetInventory();
        if (inventory.CountItems(wanted) < m_bossItems) { user.Message(MessageHud.MessageType.Center, "$msg_incompleteoffering"); return false; }
        inventory.RemoveItem(wanted, m_bossItems);
        m_spawnTimer = m_spawnBossDelay;
        return true;
    }

    void Update()
    {
        if (m_spawnTimer < 0f) return;
        m_spawnTimer -= Time.deltaTime;
        if (m_spawnTimer > 0f) return;
        m_spawnTimer = -1f;
        if (m_bossPrefab) m_spawnedBoss = Instantiate(m_bossPrefab, transform.position + transform.rotation * m_spawnOffset, Quaternion.identity);
    }
}
