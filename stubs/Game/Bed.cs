// Stand-in for the game's Bed class (host): a bed with a spawn point that a player can claim.
using UnityEngine;

public class Bed : MonoBehaviour, Hoverable, Interactable
{
    public Transform m_spawnPoint;
    public long m_owner;
    public string m_ownerName = "";

    public long GetOwner()
    {
        ZNetView view = GetComponent<ZNetView>();
        return view && view.IsValid() ? view.GetZDO().GetLong(ZDOVars.s_owner, m_owner) : m_owner;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !(user is Player player)) return false;
        long owner = GetOwner();
        if (owner != 0L && owner != player.GetPlayerID()) return false;
        m_owner = player.GetPlayerID(); m_ownerName = player.GetPlayerName();
        ZNetView view = GetComponent<ZNetView>();
        if (view && view.IsValid()) { view.GetZDO().Set(ZDOVars.s_owner, m_owner); view.GetZDO().Set(ZDOVars.s_ownerName, m_ownerName); }
        return true;
    }
}
