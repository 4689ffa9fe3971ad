// Stand-in for the game's PickableItem class (host): an item lying in the world that goes into the picker's inventory.
using UnityEngine;

public class PickableItem : MonoBehaviour, Hoverable, Interactable
{
    public ItemDrop m_itemPrefab;
    public int m_stack = 1;
    public bool m_picked;

    public string GetHoverText() => GetHoverName();
    public string GetHoverName() => m_itemPrefab ? m_itemPrefab.m_itemData.m_shared.m_name : name;

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || m_picked || !m_itemPrefab || !character) return false;
        if (character.GetInventory().AddItem(m_itemPrefab.gameObject, Mathf.Max(1, m_stack)) == null) return false;
        m_picked = true;
        Destroy(gameObject);
        return true;
    }
}
