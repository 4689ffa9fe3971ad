// Stand-in for the game's TeleportWorld class (host): a portal named by a tag in its ZDO; it sends a player to another portal with the same tag.
using System.Collections.Generic;
using UnityEngine;

public class TeleportWorld : MonoBehaviour, Interactable
{
    private static readonly List<TeleportWorld> s_portals = new List<TeleportWorld>();
    public float m_exitDistance = 1f;
    public int m_maxTagLength = 10;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_portals.Add(this);
    }

    private void OnDestroy() => s_portals.Remove(this);

    public string GetText() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_tag, "") : "";

    public void SetText(string text)
    {
        if (!m_nview || !m_nview.IsValid()) return;
        m_nview.ClaimOwnership();
        m_nview.GetZDO().Set(ZDOVars.s_tag, (text ?? "").Length > m_maxTagLength ? text.Substring(0, m_maxTagLength) : text ?? "");
    }

    // Using the portal asks for its new name.
    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold || !m_nview || !m_nview.IsValid() || !TextInput.instance) return false;
        TextInput.instance.RequestText("$piece_portal_tag", GetText(), m_maxTagLength, SetText);
        return true;
    }

    public TeleportWorld FindTarget()
    {
        string tag = GetText();
        foreach (var portal in s_portals)
            if (portal && portal != this && portal.m_nview && portal.m_nview.IsValid() && portal.GetText() == tag) return portal;
        return null;
    }

    public void Teleport(Player player)
    {
        if (!player || !player.IsTeleportable(false)) return;
        var target = FindTarget();
        if (!target) return;
        Transform exit = target.transform;
        player.TeleportTo(exit.position + exit.forward * m_exitDistance + Vector3.up, exit.rotation, true);
    }
}
