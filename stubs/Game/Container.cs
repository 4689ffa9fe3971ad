// Stand-in for the game's Container class (host): a chest whose inventory is loaded from and saved to its ZDO.
using UnityEngine;

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Container";
    public int m_width = 4, m_height = 2;
    public long m_owner;
    public Inventory m_inventory;
    public ZNetView m_nview;
    public bool m_inUse;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        byte[] data = m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetByteArray(ZDOVars.s_items) : null;
        if (data != null && data.Length > 0) m_inventory.Load(new ZPackage(data));
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;
    public void SetInUse(bool inUse) => m_inUse = inUse;
    public bool IsOwner() => m_nview && m_nview.IsValid() && m_nview.IsOwner();
    public bool CheckAccess(long playerID) => m_owner == 0L || m_owner == playerID;

    public void Save()
    {
        if (m_inventory == null || !m_nview || !m_nview.IsValid()) return;
        var package = new ZPackage();
        m_inventory.Save(package);
        m_nview.GetZDO().Set(ZDOVars.s_items, package.GetArray());
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !character || m_inventory == null) return false;
        if (character is Player player && !CheckAccess(player.GetPlayerID())) return false;
        if (IsInUse() && !IsOwner()) return false;
        if (InventoryGui.instance) InventoryGui.instance.Show(this, 1);
        return true;
    }

    // Tops up the stacks this chest already holds from the local player's inventory.
    public void StackAll()
    {
        if (m_inventory == null || !Player.m_localPlayer) return;
        m_inventory.StackAll(Player.m_localPlayer.GetInventory(), true);
        Save();
    }
}
