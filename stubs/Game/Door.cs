// Stand-in for the game's Door class (host): a door whose open state (0 closed, 1 / -1 open) lives in its ZDO.
using UnityEngine;

public class Door : MonoBehaviour, Hoverable, Interactable
{
    public ItemDrop m_keyItem;
    public Animator m_animator;
    public ZNetView m_nview;
    public int m_state;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_animator = GetComponentInChildren<Animator>();
        if (m_nview && m_nview.IsValid()) m_state = m_nview.GetZDO().GetInt(ZDOVars.s_state, 0);
        if (m_animator) m_animator.SetInteger("state", m_state);
    }

    public int GetState() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_state, m_state) : m_state;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !character) return false;
        if (m_keyItem && !character.GetInventory().HaveItem(m_keyItem.m_itemData.m_shared.m_name, true)) return false;
        // Opens away from the side the character stands on.
        bool front = Vector3.Dot(transform.forward, character.transform.position - transform.position) > 0f;
        SetState(GetState() == 0 ? (front ? 1 : -1) : 0);
        return true;
    }

    public void SetState(int state)
    {
        m_state = state;
        // This stub claims ownership and writes the state directly; the game's Door asks the
        // object's owner, by RPC, to change it.
        if (m_nview && m_nview.IsValid()) { m_nview.ClaimOwnership(); m_nview.GetZDO().Set(ZDOVars.s_state, state); }
        if (m_animator) m_animator.SetInteger("state", state);
    }
}
