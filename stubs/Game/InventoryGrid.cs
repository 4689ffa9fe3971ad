// Stand-in for the game's InventoryGrid class (host): one inventory's slot grid in the inventory window; clicks are reported to its owner.
using System;
using UnityEngine;

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move, Drop }

    public Inventory m_inventory;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onRightClick;

    public Inventory GetInventory() => m_inventory;

    public void UpdateInventory(Inventory inventory) => m_inventory = inventory;

    public ItemDrop.ItemData GetItem(Vector2i pos) => m_inventory?.GetItemAt(pos.x, pos.y);

    public void Click(Vector2i pos, Modifier modifier) => m_onSelected?.Invoke(this, GetItem(pos), pos, modifier);

    public void RightClick(Vector2i pos) => m_onRightClick?.Invoke(this, GetItem(pos), pos);
}
