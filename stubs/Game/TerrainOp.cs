// Stand-in for the game's TerrainOp class (host): a one-shot terrain edit; when placed it hands itself to the terrain compilers of the heightmaps it touches, then removes itself.
using System;
using System.Collections.Generic;
using UnityEngine;

public class TerrainOp : MonoBehaviour
{
    [Serializable]
    public class Settings
    {
        public float m_levelOffset;
        public bool m_level;
        public float m_levelRadius = 2f;
        public bool m_square = true;
        public bool m_raise;
        public float m_raiseRadius = 2f;
        public float m_raisePower;
        public float m_raiseDelta;
        public bool m_smooth;
        public float m_smoothRadius = 2f;
        public float m_smoothPower = 3f;
        public bool m_paintCleared = true;
        public float m_paintRadius = 2f;
        public bool m_halfOffset;
        public bool m_rotation;

        public float GetRadius() => Mathf.Max(m_level ? m_levelRadius : 0f, m_raise ? m_raiseRadius : 0f, m_smooth ? m_smoothRadius : 0f, m_paintCleared ? m_paintRadius : 0f);
    }

    public static bool m_forceDisableTerrainOps;
    public Settings m_settings = new Settings();
    public EffectList m_onPlacedEffect = new EffectList();
    public GameObject m_spawnOnPlaced;

    private void Awake()
    {
        if (m_forceDisableTerrainOps) return;
        var heightmaps = new List<Heightmap>();
        float radius = GetRadius();
        Heightmap.FindHeightmap(transform.position, radius, heightmaps);
        foreach (var heightmap in heightmaps)
        {
            var compiler = heightmap.GetAndCreateTerrainCompiler();
            if (compiler) compiler.ApplyOperation(this);
        }
        OnPlaced();
        Destroy(gameObject);
    }

    public float GetRadius() => m_settings != null ? m_settings.GetRadius() : 0f;

    private void OnPlaced()
    {
        m_onPlacedEffect?.Create(transform.position, Quaternion.identity, null, 1f, -1, ZDOID.None);
        if (m_spawnOnPlaced) Instantiate(m_spawnOnPlaced, transform.position, Quaternion.identity);
    }
}
