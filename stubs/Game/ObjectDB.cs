// Stand-in for the game's ObjectDB class (host): the item, recipe, status-effect and terrain-op catalogue with lookups by name and hash.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Holds the item, recipe, status-effect and terrain-op lists and becomes the static instance on
/// Awake. UpdateRegisters rebuilds the name-hash lookups for items and terrain ops, and CopyOtherDB
/// calls it after copying another catalogue's lists. Hash lookups fall back to a linear scan by
/// name, and recipes and status effects are always searched linearly.
/// </summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance { get; private set; }
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<TerrainOp> m_terrainOps = new List<TerrainOp>();
    public Dictionary<int, TerrainOp> m_terrainOpsByHash = new Dictionary<int, TerrainOp>();
    public Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
        m_terrainOps = new List<TerrainOp>(other.m_terrainOps);
        UpdateRegisters();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items) if (item) m_itemByHash[item.name.GetStableHashCode()] = item;
        foreach (TerrainOp op in m_terrainOps) if (op) m_terrainOpsByHash[op.name.GetStableHashCode()] = op;
    }

    public GameObject GetItemPrefab(string name) => name == null ? null : GetItemPrefab(name.GetStableHashCode());

    public GameObject GetItemPrefab(int hash)
    {
        if (m_itemByHash.TryGetValue(hash, out GameObject item) && item) return item;
        // Items added to m_items without a register rebuild are still found (and registered).
        foreach (GameObject candidate in m_items)
            if (candidate && candidate.name.GetStableHashCode() == hash) return m_itemByHash[hash] = candidate;
        return null;
    }

    public bool TryGetItemPrefab(ItemDrop.ItemData.SharedData shared, out GameObject prefab)
    {
        prefab = null;
        foreach (GameObject item in m_items)
        {
            ItemDrop drop = item ? item.GetComponent<ItemDrop>() : null;
            if (drop && shared != null && (drop.m_itemData.m_shared == shared || drop.m_itemData.m_shared.m_name == shared.m_name)) { prefab = item; return true; }
        }
        return false;
    }

    public List<ItemDrop> GetAllItems(ItemDrop.ItemData.ItemType type, string startWith)
    {
        List<ItemDrop> result = new List<ItemDrop>();
        foreach (GameObject item in m_items)
        {
            ItemDrop drop = item ? item.GetComponent<ItemDrop>() : null;
            if (drop && drop.m_itemData.m_shared.m_itemType == type && item.name.StartsWith(startWith)) result.Add(drop);
        }
        return result;
    }

    public Recipe GetRecipe(ItemDrop.ItemData item) =>
        m_recipes.Find(r => r && r.m_item && item != null && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);

    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(se => se && se.NameHash() == nameHash);

    public bool TryGetTerrainOp(string name, out TerrainOp op)
    {
        if (m_terrainOpsByHash.TryGetValue(name.GetStableHashCode(), out op) && op) return true;
        op = m_terrainOps.Find(t => t && t.name == name);
        return op;
    }
}
