// Stand-in for the game's Game class (host): world-wide rates, the player profile, pause and the sleep cycle.
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;
    public static float m_durabilityRate = 1f, m_foodRate = 1f, m_moveStaminaRate = 1f, m_resourceRate = 1f, m_staminaRate = 1f, m_staminaRegenRate = 1f;
    public static int m_worldLevel;
    public static bool m_pause;
    public float m_worldLevelMineHPMultiplier = 0.5f;
    public PlayerProfile m_playerProfile = new PlayerProfile();
    public bool m_shuttingDown, m_sleeping;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
    void OnApplicationQuit() => Shutdown();

    void Update()
    {
        UpdatePause();
        UpdateSleeping();
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;
    public void Shutdown() => m_shuttingDown = true;
    public bool IsShuttingDown() => m_shuttingDown;
    public bool WaitingForRespawn() => !Player.m_localPlayer || Player.m_localPlayer.IsDead();

    public static void Pause(bool pause) => m_pause = pause;
    public static bool IsPaused() => m_pause || (ZNet.IsSinglePlayer && Menu.IsVisible());

    public void UpdatePause()
    {
        Time.timeScale = IsPaused() ? 0f : 1f;
    }

    /// <summary>
    /// Only the local player counts in this stub, while the game requires every player in the world
    /// to be in bed before night is skipped.
    /// </summary>
    public bool EverybodyIsTryingToSleep() => Player.m_localPlayer && !Player.m_localPlayer.IsDead() && Player.m_localPlayer.IsSleeping();

    void UpdateSleeping()
    {
        if (!m_sleeping) { if (EnvMan.CanSleep() && EverybodyIsTryingToSleep()) SleepStart(); }
        else if (!EnvMan.instance || !EnvMan.instance.IsTimeSkipping()) SleepStop();
    }

    public void SleepStart()
    {
        m_sleeping = true;
        if (EnvMan.instance) EnvMan.instance.SkipToMorning();
    }

    public void SleepStop() => m_sleeping = false;
}
