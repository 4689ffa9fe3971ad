// Stand-in for the game's PrivateArea class (host): a ward that keeps other players from building or using things inside its radius.
using System.Collections.Generic;
using UnityEngine;

public class PrivateArea : MonoBehaviour, Hoverable, Interactable
{
    public static List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public string m_name = "Guard stone";
    public float m_radius = 10f;
    public bool m_enabledByDefault = true;
    public long m_ownerID;
    public List<long> m_permitted = new List<long>();
    public bool m_flashing;

    void Awake() => m_allAreas.Add(this);
    void OnDestroy() => m_allAreas.Remove(this);

    public bool IsEnabled() => m_enabledByDefault;
    public bool IsInside(Vector3 point, float radius) => Utils.DistanceXZ(transform.position, point) < m_radius + radius;
    public bool HaveLocalAccess()
    {
        long id = Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0;
        return m_ownerID == 0 || m_ownerID == id || m_permitted.Contains(id);
    }

    // False when the point is inside an enabled ward the local player has no access to; flash marks the ward that refused.
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        bool access = true;
        foreach (PrivateArea area in m_allAreas)
        {
            if (!area || !area.IsEnabled() || !area.IsInside(point, radius) || area.HaveLocalAccess()) continue;
            if (flash) area.m_flashing = true;
            access = false;
        }
        return access;
    }

    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !(user is Player player)) return false;
        if (m_ownerID == 0) m_ownerID = player.GetPlayerID();
        else if (m_ownerID == player.GetPlayerID()) m_enabledByDefault = !m_enabledByDefault;
        else if (!m_permitted.Remove(player.GetPlayerID())) m_permitted.Add(player.GetPlayerID());
        return true;
    }
}
