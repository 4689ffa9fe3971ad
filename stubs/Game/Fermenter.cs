// Stand-in for the game's Fermenter class (host): holds one batch taken from the user's inventory.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// When empty, takes one matching item from the user; nothing ferments here.
/// </summary>
public class Fermenter : MonoBehaviour, Hoverable, Interactable
{
    public List<ItemDrop> m_conversion = new List<ItemDrop>();
    public string m_content = "";

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !user || m_content != "") return false;
        foreach (ItemDrop input in m_conversion)
        {
            ItemDrop.ItemData item = input ? user.GetInventory().GetItem(input.m_itemData.m_shared.m_name, -1, false) : null;
            if (item == null) continue;
            user.GetInventory().RemoveItem(item, 1);
            m_content = item.m_shared.m_name;
            return true;
        }
        return false;
    }
}
