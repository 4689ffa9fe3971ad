// Stand-in for the game's ZNet class (host): the single-player world session (server, world identity, network time).
using System;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static bool IsSinglePlayer { get; set; } = true;
    public string m_worldName = "World";
    public long m_worldUID;
    public long m_uid;
    public int m_activeArea = 2;
    public int m_distantArea = 1;
    public bool m_classicSimulation = true;
    public double m_netTime;
    public Vector3 m_referencePosition;

    private void Awake()
    {
        instance = this;
        var random = new System.Random();
        if (m_worldUID == 0L) m_worldUID = (long)(random.NextDouble() * long.MaxValue);
        if (m_uid == 0L) m_uid = 1L + (long)(random.NextDouble() * (long.MaxValue - 1));
        new ZDOMan(m_uid);
        if (WorldGenerator.instance == null) WorldGenerator.Initialize(unchecked((int)m_worldUID));
    }

    private void Update() => UpdateNetTime(Time.deltaTime);

    private void OnDestroy()
    {
        if (instance == this) instance = null;
        if (ZDOMan.instance != null && ZDOMan.GetSessionID() == m_uid) ZDOMan.instance = null;
        WorldGenerator.Deinitialize();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void UpdateNetTime(float dt) => m_netTime += dt;

    /// <summary>
    /// Both values are fixed in this stub. The game's ZNet reports whether this instance actually
    /// hosts the session and runs dedicated.
    /// </summary>
    public bool IsServer() => true;
    public bool IsDedicated() => false;
    public long GetUID() => m_uid;
    public long GetWorldUID() => m_worldUID;
    public string GetWorldName() => m_worldName;
    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));
    public double GetTimeSeconds() => m_netTime;
    public void SetNetTime(double time) => m_netTime = time;

    // The local player's position, or the main camera's, or the last stored reference point.
    public Vector3 GetReferencePosition()
    {
        if (Player.m_localPlayer) m_referencePosition = Player.m_localPlayer.transform.position;
        else if (Camera.main) m_referencePosition = Camera.main.transform.position;
        return m_referencePosition;
    }

    public SimulationDistance GetSyncedSimulationDistance() => new SimulationDistance(m_activeArea, m_distantArea, m_classicSimulation);
}
