// Stand-in for the game's TombStone class (host): a grave whose owner name is kept in its ZDO.
using UnityEngine;

public class TombStone : MonoBehaviour
{
    public string m_text = "$piece_tombstone";
    private ZNetView m_nview;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Awake() => m_nview = GetComponent<ZNetView>();

    public string GetOwnerName() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_ownerName, "") : "";
    public long GetOwner() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_owner, 0L) : 0L;

    public void Setup(string ownerName, long ownerUID)
    {
        if (!m_nview || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_ownerName, ownerName);
        m_nview.GetZDO().Set(ZDOVars.s_owner, ownerUID);
    }
}
