// Stand-in for the game's TeleportWorldTrigger class (host): the portal's trigger volume; the local player entering it uses the portal.
using UnityEngine;

public class TeleportWorldTrigger : MonoBehaviour
{
    public TeleportWorld m_teleportWorld;

    private void Awake() => m_teleportWorld = GetComponentInParent<TeleportWorld>();

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void OnTriggerEnter(Collider colliderIn)
    {
        var player = colliderIn.GetComponentInParent<Player>();
        if (player && player == Player.m_localPlayer && m_teleportWorld) m_teleportWorld.Teleport(player);
    }
}
