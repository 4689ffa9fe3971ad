// Stand-in for the game's ItemStand class (host): a stand that holds one attached item; UseItem queues the item, UpdateAttach takes it from the local player.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Keeps the attached name under ZDO key item, written only by its owner; an empty supported-items
/// or supported-types list allows any item, and Interact clears the attachment unless a found
/// prefab fails to enter the user's inventory.
/// </summary>
public class ItemStand : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_itemstand";
    public List<ItemDrop> m_supportedItems = new List<ItemDrop>();
    public List<ItemDrop.ItemData.ItemType> m_supportedTypes = new List<ItemDrop.ItemData.ItemType>();
    public string m_attachedItem = "";
    public ItemDrop.ItemData m_queuedItem;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview && m_nview.IsValid()) m_attachedItem = m_nview.GetZDO().GetString("item", m_attachedItem);
    }

    public bool HaveAttachment() => !string.IsNullOrEmpty(m_attachedItem);

    public bool CanAttach(ItemDrop.ItemData item)
    {
        if (item == null || item.m_shared.m_name == "") return false;
        bool named = m_supportedItems.Count == 0 || m_supportedItems.Exists(s => s && s.m_itemData.m_shared.m_name == item.m_shared.m_name);
        bool typed = m_supportedTypes.Count == 0 || m_supportedTypes.Contains(item.m_shared.m_itemType);
        return named && typed;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (HaveAttachment() || m_queuedItem != null || !CanAttach(item)) return false;
        m_queuedItem = item;
        return true;
    }

    public void UpdateAttach()
    {
        ItemDrop.ItemData item = m_queuedItem;
        m_queuedItem = null;
        Player player = Player.m_localPlayer;
        if (item == null || !player || HaveAttachment()) return;
        Inventory inventory = player.GetInventory();
        if (!inventory.ContainsItem(item)) return;
        if (item.m_equipped) player.UnequipItem(item, false);
        inventory.RemoveOneItem(item);
        SetAttachment(item.m_dropPrefab ? item.m_dropPrefab.name : item.m_shared.m_name);
    }

    private void SetAttachment(string name)
    {
        m_attachedItem = name;
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set("item", name);
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !user || !HaveAttachment()) return false;
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(m_attachedItem) : null;
        if (prefab && user.GetInventory().AddItem(prefab, 1) == null) return false;
        SetAttachment("");
        return true;
    }

    public string GetHoverText() => GetHoverName() + (HaveAttachment() ? " (" + m_attachedItem + ")" : "");

    public string GetHoverName() => m_name;
}
