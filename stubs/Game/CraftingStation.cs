// Stand-in for the game's CraftingStation class (host): a workbench with build range, use distance and roof/fire needs.
using System.Collections.Generic;
using UnityEngine;

public class CraftingStation : MonoBehaviour, Hoverable, Interactable
{
    public static List<CraftingStation> m_allStations = new List<CraftingStation>();
    public string m_name = "";
    public float m_rangeBuild = 10f, m_useDistance = 2f;
    public bool m_craftRequireRoof, m_craftRequireFire;
    public float m_lastUsedTime = -100f;

    void Awake() => m_allStations.Add(this);
    void OnDestroy() => m_allStations.Remove(this);

    public float GetStationBuildRange() => m_rangeBuild;
    public bool InUseDistance(Humanoid human) => human && Vector3.Distance(human.transform.position, transform.position) < m_useDistance;
    public void PokeInUse() => m_lastUsedTime = Time.time;
    public bool IsInUse() => Time.time - m_lastUsedTime < 1f;

    public bool CheckUsable(Player player, bool showMessage)
    {
        bool roofed = true, fire = true;
        if (m_craftRequireRoof) Cover.GetCoverForPoint(transform.position + Vector3.up, out _, out roofed, 0.5f);
        if (m_craftRequireFire) fire = EffectArea.IsPointInsideArea(transform.position, EffectArea.Type.Heat, 1f) != null;
        if (roofed && fire) return true;
        if (showMessage && player) player.Message(MessageHud.MessageType.Center, !roofed ? "$msg_stationneedroof" : "$msg_needfire");
        return false;
    }

    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        foreach (CraftingStation station in m_allStations)
            if (station && station.m_name == name && Vector3.Distance(station.transform.position, point) < station.GetStationBuildRange()) return station;
        return null;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !(user is Player player) || !InUseDistance(player) || !CheckUsable(player, true)) return false;
        player.SetCraftingStation(this);
        PokeInUse();
        return true;
    }
}
