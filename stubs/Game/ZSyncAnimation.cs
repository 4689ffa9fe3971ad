// Stand-in for the game's ZSyncAnimation class (host): sets animator parameters and records them in the ZDO.
using UnityEngine;

public class ZSyncAnimation : MonoBehaviour
{
    private ZNetView m_nview;
    private Animator m_animator;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_animator = GetComponentInChildren<Animator>();
    }

    private Animator Anim() => m_animator ? m_animator : m_animator = GetComponentInChildren<Animator>();
    private ZDO Owned() => m_nview && m_nview.IsValid() && m_nview.IsOwner() ? m_nview.GetZDO() : null;

    public void SetBool(string name, bool value)
    {
        Anim()?.SetBool(name, value);
        Owned()?.Set("anim_" + name, value);
    }

    public void SetFloat(string name, float value)
    {
        Anim()?.SetFloat(name, value);
        Owned()?.Set("anim_" + name, value);
    }

    public void SetBool(int hash, bool value)
    {
        Anim()?.SetBool(hash, value);
        Owned()?.Set(hash, value);
    }

    public void SetFloat(int hash, float value)
    {
        Anim()?.SetFloat(hash, value);
        Owned()?.Set(hash, value);
    }

    public void SetTrigger(string name)
    {
        Anim()?.SetTrigger(name);
        // This stub records a trigger as a counter in the owner's ZDO. The game sends triggers to
        // the other clients as an RPC.
        var zdo = Owned();
        zdo?.Set("anim_" + name, zdo.GetInt("anim_" + name) + 1);
    }
}
