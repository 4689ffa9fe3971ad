// Stand-in for the game's StealthSystem class (host): how lit a point is for stealth, from day and night.
using UnityEngine;

public class StealthSystem : MonoBehaviour
{
    public static StealthSystem instance;
    public float m_minLightLevel = 0.2f;
    public float m_maxLightLevel = 1f;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public float GetLightFactor(Vector3 point) => EnvMan.instance && EnvMan.IsNight() ? m_minLightLevel : m_maxLightLevel;
}
