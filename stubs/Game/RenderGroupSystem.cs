// Stand-in for the game's RenderGroupSystem class (host): shows the overworld or the interior render group depending on where the local player is.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class RenderGroupSystem : MonoBehaviour
{
    public enum RenderGroup { Always, Overworld, Interior }

    public class RenderGroupState
    {
        public readonly List<Renderer> m_renderers = new List<Renderer>();
        bool m_active = true;
        public bool Active
        {
            get => m_active;
            private set { m_active = value; foreach (Renderer renderer in m_renderers) if (renderer) renderer.enabled = value; }
        }
        internal void Set(bool active) => Active = active;
    }

    public static RenderGroupSystem instance;
    public Dictionary<RenderGroup, RenderGroupState> m_renderGroups = new Dictionary<RenderGroup, RenderGroupState>();

    void Awake()
    {
        instance = this;
        foreach (RenderGroup group in new[] { RenderGroup.Always, RenderGroup.Overworld, RenderGroup.Interior }) m_renderGroups[group] = new RenderGroupState();
    }

    void OnDestroy() { if (instance == this) instance = null; }

    public static void Register(RenderGroup group, Renderer renderer)
    {
        if (instance && renderer) instance.m_renderGroups[group].m_renderers.Add(renderer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void LateUpdate()
    {
        bool interior = Player.m_localPlayer && Character.InInterior(Player.m_localPlayer.transform.position);
        m_renderGroups[RenderGroup.Always].Set(true);
        m_renderGroups[RenderGroup.Overworld].Set(!interior);
        m_renderGroups[RenderGroup.Interior].Set(interior);
    }
}
