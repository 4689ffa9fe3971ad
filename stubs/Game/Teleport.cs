// Stand-in for the game's Teleport class (host): a door that moves whoever uses it to its target point.
using UnityEngine;

public class Teleport : MonoBehaviour, Interactable
{
    public Teleport m_targetPoint;
    public float m_exitDistance = 1f;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !m_targetPoint || !character) return false;
        Transform target = m_targetPoint.transform;
        character.TeleportTo(target.position + target.forward * m_exitDistance, target.rotation, false);
        return true;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void OnTriggerEnter(Collider collider)
    {
        var player = collider.GetComponentInParent<Player>();
        if (player && player == Player.m_localPlayer) Interact(player, false, false);
    }
}
