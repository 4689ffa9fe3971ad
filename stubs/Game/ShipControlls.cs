// Stand-in for the game's ShipControlls class (host): a ship's helm; one player at a time takes it, is attached to it and steers the ship.
using System.Runtime.CompilerServices;
using UnityEngine;

public class ShipControlls : MonoBehaviour, Hoverable, Interactable
{
    public string m_hoverText = "$piece_ship_controls";
    public Ship m_ship;
    public ZNetView m_nview;
    public Transform m_attachPoint;
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);
    public string m_attachAnimation = "attach_chair";
    public float m_maxUseRange = 10f;
    long m_user;

    void Awake()
    {
        if (!m_nview) m_nview = GetComponentInParent<ZNetView>();
        if (!m_ship) m_ship = GetComponentInParent<Ship>();
        if (!m_attachPoint) m_attachPoint = transform;
    }

    public bool IsValid() => this;

    public string GetHoverText() => m_hoverText;
    public string GetHoverName() => m_hoverText;

    public long GetUser() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_user, 0L) : m_user;

    void SetUser(long user)
    {
        m_user = user;
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_user, user);
    }

    bool InUseDistance(Character character) => character && Vector3.Distance(character.transform.position, m_attachPoint.position) < m_maxUseRange;

    // The user is valid while that player is alive, near the helm and still holding it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveValidUser()
    {
        long user = GetUser();
        if (user == 0L) return false;
        foreach (Player player in Player.GetAllPlayers())
            if (player && player.GetPlayerID() == user) return !player.IsDead() && InUseDistance(player);
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !(character is Player player) || !InUseDistance(player) || !m_ship) return false;
        if (HaveValidUser() && GetUser() != player.GetPlayerID()) return false;
        // This stub sets the user at once on this client; the game's helm asks the object's owner
        // over RPC and attaches the player only when control is granted.
        SetUser(player.GetPlayerID());
        player.AttachStart(m_attachPoint, null, false, false, true, m_attachAnimation, m_detachOffset);
        player.StartDoodadControl(this);
        return true;
    }

    public void ApplyControlls(Vector3 moveDir) { if (m_ship) m_ship.ApplyControlls(moveDir); }

    public void OnUseStop(Player player)
    {
        if (player && GetUser() == player.GetPlayerID()) SetUser(0L);
    }
}
