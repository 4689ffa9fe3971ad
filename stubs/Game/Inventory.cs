// Stand-in for the game's Inventory class (host): a width x height grid of ItemData with stacking, counting, moving, weight and save/load.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Keeps a list of ItemData placed on a width by height grid. Adding first tops up partial stacks
/// of the same name, quality and world level, then fills empty slots from the top-left, cloning the
/// item for each extra stack. Removing trims stacks and drops any that reach zero. Every change
/// goes through Changed, which recomputes the total weight and raises m_onChanged. Save writes a
/// count and then nine fields per item; Load reads them back in the same order, rebuilds each item
/// from its ObjectDB prefab and skips names it cannot resolve.
/// </summary>
public class Inventory
{
    public string m_name;
    public Sprite m_bkg;
    public int m_width;
    public int m_height;
    public float m_totalWeight;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public string GetName() => m_name;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public bool ContainsItem(ItemDrop.ItemData item) => item != null && m_inventory.Contains(item);

    public float GetTotalWeight()
    {
        m_totalWeight = 0f;
        foreach (ItemDrop.ItemData item in m_inventory) m_totalWeight += item.GetWeight();
        return m_totalWeight;
    }

    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    public int GetEmptySlots()
    {
        int used = m_inventory.Where(i => i.m_gridPos.x >= 0 && i.m_gridPos.x < m_width && i.m_gridPos.y >= 0 && i.m_gridPos.y < m_height)
            .Select(i => i.m_gridPos.y * m_width + i.m_gridPos.x).Distinct().Count();
        return Math.Max(0, m_width * m_height - Math.Max(used, m_inventory.Count));
    }

    public bool HaveEmptySlot() => GetEmptySlots() > 0;

    private Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i { x = x, y = y };
        return new Vector2i { x = -1, y = -1 };
    }

    private static bool Matches(ItemDrop.ItemData item, string name, int quality, bool worldLevelBased)
        => item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality) && (!worldLevelBased || item.m_worldLevel >= Game.m_worldLevel);

    private static bool CanStack(ItemDrop.ItemData stack, ItemDrop.ItemData item)
        => stack != item && stack.m_shared.m_name == item.m_shared.m_name && stack.m_quality == item.m_quality
           && stack.m_worldLevel == item.m_worldLevel && stack.m_stack < stack.m_shared.m_maxStackSize;

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (item == null) return false;
        int need = stack < 0 ? item.m_stack : stack;
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        int room = GetEmptySlots() * max;
        foreach (ItemDrop.ItemData existing in m_inventory)
            if (CanStack(existing, item)) room += existing.m_shared.m_maxStackSize - existing.m_stack;
        return room >= need;
    }

    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || item.m_stack <= 0 || !CanAddItem(item)) return false;
        int left = item.m_stack, max = Math.Max(1, item.m_shared.m_maxStackSize);
        foreach (ItemDrop.ItemData existing in m_inventory.ToArray())
        {
            if (left <= 0) break;
            if (!CanStack(existing, item)) continue;
            int moved = Math.Min(left, existing.m_shared.m_maxStackSize - existing.m_stack);
            existing.m_stack += moved;
            left -= moved;
        }
        for (bool first = true; left > 0; first = false)
        {
            ItemDrop.ItemData placed = first ? item : item.Clone();
            placed.m_stack = Math.Min(left, max);
            placed.m_gridPos = FindEmptySlot();
            m_inventory.Add(placed);
            left -= placed.m_stack;
        }
        Changed();
        return true;
    }

    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (item == null || amount <= 0) return false;
        ItemDrop.ItemData there = GetItemAt(x, y);
        if (there != null)
        {
            if (!CanStack(there, item) || there.m_shared.m_maxStackSize - there.m_stack < amount) return false;
            there.m_stack += amount;
        }
        else
        {
            if (x < 0 || y < 0 || x >= m_width || y >= m_height || amount > item.m_shared.m_maxStackSize) return false;
            ItemDrop.ItemData placed = item.Clone();
            placed.m_stack = amount;
            placed.m_gridPos = new Vector2i { x = x, y = y };
            m_inventory.Add(placed);
        }
        Changed();
        return true;
    }

    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (!drop) return null;
        ItemDrop.ItemData last = null;
        while (amount > 0)
        {
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_equipped = false;
            item.m_stack = Math.Min(amount, Math.Max(1, item.m_shared.m_maxStackSize));
            if (!AddItem(item)) break;
            amount -= item.m_stack;
            last = item;
        }
        return last;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!ContainsItem(item) || amount <= 0) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public bool RemoveOneItem(ItemDrop.ItemData item) => RemoveItem(item, 1);

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = false)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => Matches(i, name, itemQuality, worldLevelBased)).OrderBy(i => i.m_stack).ToArray())
        {
            if (amount <= 0) break;
            int taken = Math.Min(amount, item.m_stack);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (Matches(item, name, quality, matchWorldLevel)) count += item.m_stack;
        return count;
    }

    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool worldLevelBased = false)
        => m_inventory.FirstOrDefault(i => Matches(i, name, quality, worldLevelBased));

    public bool HaveItem(string name, bool matchWorldLevel = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (Matches(item, name, -1, matchWorldLevel)) return true;
        return false;
    }

    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (fromInventory == this || fromInventory == null || !fromInventory.ContainsItem(item) || !CanAddItem(item)) return false;
        fromInventory.m_inventory.Remove(item);
        AddItem(item);
        fromInventory.Changed();
        return true;
    }

    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (fromInventory == null || !fromInventory.ContainsItem(item)) return false;
        amount = Math.Min(amount, item.m_stack);
        if (fromInventory == this && GetItemAt(x, y) == null && amount == item.m_stack)
        {
            item.m_gridPos = new Vector2i { x = x, y = y };
            Changed();
            return true;
        }
        if (!AddItem(item, amount, x, y)) return false;
        fromInventory.RemoveItem(item, amount);
        return true;
    }

    public int StackAll(Inventory fromInventory, bool animation = false)
    {
        int moved = 0;
        if (fromInventory == null || fromInventory == this) return 0;
        foreach (ItemDrop.ItemData item in fromInventory.m_inventory.ToArray())
        {
            if (item.m_equipped || !m_inventory.Any(i => i.m_shared.m_name == item.m_shared.m_name)) continue;
            foreach (ItemDrop.ItemData stack in m_inventory.Where(s => CanStack(s, item)).ToArray())
            {
                int count = Math.Min(item.m_stack, stack.m_shared.m_maxStackSize - stack.m_stack);
                stack.m_stack += count;
                item.m_stack -= count;
                moved += count;
                if (item.m_stack <= 0) break;
            }
            if (item.m_stack <= 0) fromInventory.m_inventory.Remove(item);
            else if (HaveEmptySlot()) { moved += item.m_stack; fromInventory.m_inventory.Remove(item); item.m_gridPos = FindEmptySlot(); m_inventory.Add(item); }
        }
        if (moved > 0) { fromInventory.Changed(); Changed(); }
        return moved;
    }

    public void Changed(bool removeEmpty = false, bool sortByPosition = false)
    {
        if (removeEmpty) m_inventory.RemoveAll(i => i.m_stack <= 0);
        if (sortByPosition) m_inventory.Sort((a, b) => (a.m_gridPos.y * m_width + a.m_gridPos.x).CompareTo(b.m_gridPos.y * m_width + b.m_gridPos.x));
        GetTotalWeight();
        m_onChanged?.Invoke();
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(1);
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab ? item.m_dropPrefab.name : item.m_shared.m_name);
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_worldLevel);
        }
    }

    public void Load(ZPackage pkg)
    {
        pkg.ReadInt();
        int count = pkg.ReadInt();
        m_inventory.Clear();
        for (int n = 0; n < count; n++)
        {
            string name = pkg.ReadString();
            int stack = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            int x = pkg.ReadInt(), y = pkg.ReadInt();
            bool equipped = pkg.ReadBool();
            int quality = pkg.ReadInt(), variant = pkg.ReadInt(), worldLevel = pkg.ReadInt();
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
            ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (!drop) continue;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack;
            item.m_durability = durability;
            item.m_gridPos = new Vector2i { x = x, y = y };
            item.m_equipped = equipped;
            item.m_quality = quality;
            item.m_variant = variant;
            item.m_worldLevel = worldLevel;
            m_inventory.Add(item);
        }
        Changed();
    }
}
