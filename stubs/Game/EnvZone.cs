// Stand-in for the game's EnvZone class (host): a trigger that forces an environment while the local player is inside.
using UnityEngine;

public class EnvZone : MonoBehaviour
{
    public static EnvZone s_triggered;
    public string m_environment = "";
    public bool m_force = true;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    void Awake()
    {
        foreach (Collider area in GetComponentsInChildren<Collider>(true)) area.isTrigger = true;
    }

    void OnTriggerStay(Collider collider)
    {
        if (!Player.m_localPlayer || collider.GetComponentInParent<Player>() != Player.m_localPlayer) return;
        s_triggered = this;
        if (m_force && EnvMan.instance) EnvMan.instance.SetForceEnvironment(m_environment);
    }

    void OnTriggerExit(Collider collider)
    {
        if (s_triggered != this || collider.GetComponentInParent<Player>() != Player.m_localPlayer) return;
        s_triggered = null;
        if (m_force && EnvMan.instance) EnvMan.instance.SetForceEnvironment("");
    }
}
