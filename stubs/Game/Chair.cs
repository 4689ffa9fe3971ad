// Stand-in for the game's Chair class (host): a seat with an attach point.
using UnityEngine;

public class Chair : MonoBehaviour, Hoverable, Interactable
{
    public Transform m_attachPoint;
    public string m_attachAnimation = "attach_chair";
    public float m_useDistance = 2f;

    void Awake() { if (!m_attachPoint) m_attachPoint = transform; }

    // In use while any attached character sits on the attach point.
    public bool IsInUse()
    {
        if (!m_attachPoint) return false;
        foreach (Character c in Character.GetAllCharacters())
            if (c && c.IsAttached() && (c.transform.position - m_attachPoint.position).sqrMagnitude < 0.01f) return true;
        return false;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !(user is Player player) || IsInUse()) return false;
        if (Vector3.Distance(player.transform.position, transform.position) > m_useDistance) return false;
        player.AttachStart(m_attachPoint, null, false, false, true, m_attachAnimation, Vector3.zero);
        return true;
    }
}
