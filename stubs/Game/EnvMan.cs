// Stand-in for the game's EnvMan class (host): day/night clock, per-biome weather draws, forced environments and sleep time skips.
using System.Collections.Generic;
using UnityEngine;

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public static int s_netRefPos = Shader.PropertyToID("_NetRefPos");

    public long m_environmentDuration = 666L;
    public float m_dayLengthSec = 1200f, m_timeSkipSpeed = 600f;
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public Dictionary<Heightmap.Biome, List<EnvEntry>> m_biomeEnvironments = new Dictionary<Heightmap.Biome, List<EnvEntry>>();
    public string m_forceEnv = "";
    public EnvSetup m_currentEnv;
    public Heightmap.Biome m_currentBiome;
    public long m_environmentPeriod = -1L;
    public bool m_inInterior, m_particlesOn, m_skipTime;
    public double m_skipToTime;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    void FixedUpdate()
    {
        UpdateTimeSkip(Time.fixedDeltaTime);
        UpdateEnvironment();
    }

    void Update() => Shader.SetGlobalVector(s_netRefPos, ReferencePosition());

    static Vector3 ReferencePosition() => ZNet.instance ? ZNet.instance.GetReferencePosition() : Player.m_localPlayer ? Player.m_localPlayer.transform.position : Vector3.zero;
    static double NetTime() => ZNet.instance ? ZNet.instance.GetTimeSeconds() : Time.time;

    void UpdateEnvironment()
    {
        BiomeSector sector = GetBiome();
        Heightmap.Biome biome = sector != null ? sector.Biome : m_currentBiome;
        m_inInterior = Player.m_localPlayer && Player.m_localPlayer.InInterior();
        EnvSetup env = m_currentEnv;
        long period = (long)(NetTime() / System.Math.Max(1L, m_environmentDuration));
        if (!string.IsNullOrEmpty(m_forceEnv)) env = GetEnv(m_forceEnv);
        else if (period != m_environmentPeriod || biome != m_currentBiome || env == null)
        {
            // The draw is seeded by the period, so one period always gives the same weather.
            Random.State saved = Random.state;
            Random.InitState((int)period);
            env = SelectWeightedEnvironment(GetAvailableEnvironments(sector));
            Random.state = saved;
        }
        m_environmentPeriod = period;
        m_currentBiome = biome;
        // A new environment replaces the old one at once in this stub, while the game's EnvMan
        // blends from the old environment to the new one over a transition time.
        if (env != m_currentEnv)
        {
            if (m_currentEnv != null && m_particlesOn) SetParticleArrayEnabled(m_currentEnv.m_psystems, false);
            m_currentEnv = env;
            m_particlesOn = false;
        }
        bool particles = m_currentEnv != null && !m_inInterior;
        if (m_currentEnv != null && particles != m_particlesOn) { SetParticleArrayEnabled(m_currentEnv.m_psystems, particles); m_particlesOn = particles; }
    }

    public BiomeSector GetBiome()
    {
        Vector3 point = ReferencePosition();
        return WorldGenerator.instance != null ? WorldGenerator.instance.GetBiomeSector(point, true) : new BiomeSector(Heightmap.FindBiome(point));
    }

    public void SetParticleArrayEnabled(GameObject[] psystems, bool enabled)
    {
        if (psystems == null) return;
        foreach (GameObject system in psystems) if (system) system.SetActive(enabled);
    }

    public EnvSetup GetEnv(string name) => m_environments.Find(e => e != null && e.m_name == name);
    public List<EnvEntry> GetAvailableEnvironments(BiomeSector sector) => sector != null && m_biomeEnvironments.TryGetValue(sector.Biome, out List<EnvEntry> list) ? list : null;

    public EnvSetup SelectWeightedEnvironment(List<EnvEntry> environments)
    {
        if (environments == null || environments.Count == 0) return null;
        float total = 0f;
        foreach (EnvEntry entry in environments) total += Mathf.Max(0f, entry.m_weight);
        float roll = Random.Range(0f, total);
        foreach (EnvEntry entry in environments)
        {
            roll -= Mathf.Max(0f, entry.m_weight);
            if (roll <= 0f) return entry.m_env ?? GetEnv(entry.m_environment);
        }
        EnvEntry last = environments[environments.Count - 1];
        return last.m_env ?? GetEnv(last.m_environment);
    }

    public Heightmap.Biome GetCurrentBiome() => m_currentBiome;
    public EnvSetup GetCurrentEnvironment() => m_currentEnv;
    public void SetForceEnvironment(string env) => m_forceEnv = env ?? "";

    // 0 is midnight and 0.5 noon; a new world (time 0) starts at morning, 0.25.
    public float GetDayFraction() => (float)((NetTime() / m_dayLengthSec + 0.25) % 1.0);
    public static bool IsNight() { if (!instance) return false; float f = instance.GetDayFraction(); return f < 0.25f || f > 0.75f; }
    public static bool CanSleep() => instance && (IsNight() || instance.GetDayFraction() >= 0.65f);

    public bool IsCold() => m_currentEnv != null && (m_currentEnv.m_isCold || (IsNight() && m_currentEnv.m_isColdAtNight));
    public bool IsFreezing() => m_currentEnv != null && (m_currentEnv.m_isFreezing || (IsNight() && m_currentEnv.m_isFreezingAtNight));
    public bool IsWet() => m_currentEnv != null && m_currentEnv.m_isWet && !m_inInterior;

    // Jumps the clock to the next morning, run forward by UpdateTimeSkip.
    public void SkipToMorning()
    {
        m_skipToTime = (System.Math.Floor(NetTime() / m_dayLengthSec) + 1.0) * m_dayLengthSec;
        m_skipTime = true;
    }

    public bool IsTimeSkipping() => m_skipTime;

    public void UpdateTimeSkip(float dt)
    {
        if (!m_skipTime) return;
        if (!ZNet.instance) { m_skipTime = false; return; }
        double next = ZNet.instance.GetTimeSeconds() + dt * m_timeSkipSpeed;
        if (next >= m_skipToTime) { next = m_skipToTime; m_skipTime = false; }
        ZNet.instance.SetNetTime(next);
    }
}
