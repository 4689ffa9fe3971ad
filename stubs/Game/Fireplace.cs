// Stand-in for the game's Fireplace class (host): a fire fed with fuel items; fuel is kept in the ZDO.
using UnityEngine;

public class Fireplace : MonoBehaviour, Hoverable, Interactable
{
    public float m_maxFuel = 10f, m_startFuel = 3f, m_secPerFuel = 3f;
    public ItemDrop m_fuelItem;
    public float m_fuel = -1f;

    void Awake() { if (m_fuel < 0f) m_fuel = m_startFuel; }

    ZDO Data() { ZNetView view = GetComponent<ZNetView>(); return view && view.IsValid() ? view.GetZDO() : null; }
    public float GetFuel() => Data()?.GetFloat(ZDOVars.s_fuel, m_fuel) ?? m_fuel;
    void SetFuel(float fuel) { m_fuel = Mathf.Clamp(fuel, 0f, m_maxFuel); Data()?.Set(ZDOVars.s_fuel, m_fuel); }
    public bool IsBurning() => GetFuel() > 0f;

    /// <summary>
    /// Burns by frame time wherever it runs; the game's Fireplace burns only on the owner, by
    /// elapsed network time.
    /// </summary>
    void Update() { if (IsBurning() && m_secPerFuel > 0f) SetFuel(GetFuel() - Time.deltaTime / m_secPerFuel); }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !user || !m_fuelItem || GetFuel() + 1f > m_maxFuel) return false;
        string fuel = m_fuelItem.m_itemData.m_shared.m_name;
        if (!user.GetInventory().HaveItem(fuel, true)) return false;
        user.GetInventory().RemoveItem(fuel, 1, -1, true);
        SetFuel(GetFuel() + 1f);
        return true;
    }
}
