// Stand-in for the game's HotkeyBar class (host): the HUD's quick-slot bar, showing the local player's first inventory row.
using System.Collections.Generic;
using UnityEngine;

public class HotkeyBar : MonoBehaviour
{
    public List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();

    private void Update()
    {
        m_items.Clear();
        Player player = Player.m_localPlayer;
        if (!player || player.IsDead()) return;
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            if (item.m_gridPos.y == 0) m_items.Add(item);
        m_items.Sort((a, b) => a.m_gridPos.x.CompareTo(b.m_gridPos.x));
    }
}
