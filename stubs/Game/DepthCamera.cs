// Stand-in for the game's DepthCamera class (host): renders a top-down depth view at intervals.
using UnityEngine;

public class DepthCamera : MonoBehaviour
{
    public float m_updateInterval = 1f;
    public float m_lastRender = -100f;
    public int m_renders;
    public Camera m_camera;

    void Awake() => m_camera = GetComponent<Camera>();

    void Update() { if (Time.time - m_lastRender >= m_updateInterval) RenderDepth(); }

    public void RenderDepth()
    {
        if (Player.m_localPlayer) transform.position = Player.m_localPlayer.transform.position + Vector3.up * 100f;
        m_lastRender = Time.time;
        m_renders++;
    }
}
