// Stand-in for the game's ClutterSystem class (host): grass patches around a centre, rebuilt where terrain changed.
using System.Collections.Generic;
using UnityEngine;

public class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance;
    public float m_distance = 40f;
    public Vector3 m_center;
    public List<KeyValuePair<Vector3, float>> m_pendingResets = new List<KeyValuePair<Vector3, float>>();
    public int m_rebuilds;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    void Update()
    {
        Vector3 center = Camera.main ? Camera.main.transform.position : transform.position;
        UpdateGrass(Time.deltaTime, false, center);
    }

    public void ResetGrass(Vector3 center, float radius) => m_pendingResets.Add(new KeyValuePair<Vector3, float>(center, radius));

    // Rebuilds the grass whose area a reset touched near the centre, or everything when asked.
    public void UpdateGrass(float dt, bool rebuildAll, Vector3 center)
    {
        m_center = center;
        int before = m_pendingResets.Count;
        m_pendingResets.RemoveAll(r => rebuildAll || Vector3.Distance(r.Key, center) < m_distance + r.Value);
        m_rebuilds += before - m_pendingResets.Count;
    }
}
