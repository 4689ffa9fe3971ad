// Stand-in for the game's CookingStation class (host): slots that take raw items from the user's inventory.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Moves one cookable item into a free slot; nothing here ever cooks it.
/// </summary>
public class CookingStation : MonoBehaviour, Interactable, Hoverable
{
    public List<ItemDrop> m_cookable = new List<ItemDrop>();
    public int m_slots = 2;
    public List<string> m_cooking = new List<string>();

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !user || m_cooking.Count >= m_slots) return false;
        foreach (ItemDrop raw in m_cookable)
        {
            ItemDrop.ItemData item = raw ? user.GetInventory().GetItem(raw.m_itemData.m_shared.m_name, -1, false) : null;
            if (item == null) continue;
            user.GetInventory().RemoveOneItem(item);
            m_cooking.Add(item.m_shared.m_name);
            return true;
        }
        return false;
    }
}
