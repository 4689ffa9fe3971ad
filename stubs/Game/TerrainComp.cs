// Stand-in for the game's TerrainComp class (host): the stored terrain edits of one heightmap (height deltas, cleared paint), saved in its ZDO and applied to the heightmap.
using System;
using System.Collections.Generic;
using UnityEngine;

public class TerrainComp : MonoBehaviour
{
    public const float c_maxDelta = 8f;
    public static readonly List<TerrainComp> s_instances = new List<TerrainComp>();
    public int m_operations;
    [NonSerialized] public float[] m_levelDelta;
    [NonSerialized] public float[] m_smoothDelta;
    [NonSerialized] public bool[] m_modifiedHeight;
    [NonSerialized] public Color[] m_paintMask;
    [NonSerialized] public bool[] m_modifiedPaint;
    private ZNetView m_nview;
    private Heightmap m_hmap;
    private int m_width;
    private float m_scale;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_instances.Add(this);
        GetHeightmap();
    }

    private void OnDestroy() => s_instances.Remove(this);

    public static TerrainComp FindTerrainCompiler(Vector3 point)
    {
        foreach (var comp in s_instances) if (comp && comp.GetHeightmap() && comp.m_hmap.IsPointInside(point)) return comp;
        return null;
    }

    // The heightmap under this compiler; the edit arrays are sized to its grid and loaded from the ZDO on first use.
    public Heightmap GetHeightmap()
    {
        if (!m_hmap) m_hmap = GetComponent<Heightmap>() ?? Heightmap.FindHeightmap(transform.position);
        if (!m_hmap) return null;
        if (m_levelDelta == null || m_width != m_hmap.m_width || m_levelDelta.Length != (m_hmap.m_width + 1) * (m_hmap.m_width + 1))
        {
            m_width = m_hmap.m_width;
            m_scale = m_hmap.m_scale;
            int count = (m_width + 1) * (m_width + 1);
            m_levelDelta = new float[count];
            m_smoothDelta = new float[count];
            m_modifiedHeight = new bool[count];
            m_paintMask = new Color[count];
            m_modifiedPaint = new bool[count];
            if (Load()) Apply();
        }
        return m_hmap;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void ApplyOperation(TerrainOp modifier)
    {
        var heightmap = GetHeightmap();
        if (!heightmap || !modifier || modifier.m_settings == null) return;
        var s = modifier.m_settings;
        Vector3 center = modifier.transform.position;
        if (s.m_halfOffset) center += new Vector3(m_scale * 0.5f, 0f, m_scale * 0.5f);
        Quaternion inverse = Quaternion.Inverse(modifier.transform.rotation);
        float level = center.y + s.m_levelOffset;
        int n = m_width + 1;
        Vector3 origin = heightmap.transform.position - new Vector3(m_width * m_scale * 0.5f, 0f, m_width * m_scale * 0.5f);
        for (int z = 0; z < n; z++)
            for (int x = 0; x < n; x++)
            {
                int i = z * n + x;
                Vector3 vertex = origin + new Vector3(x * m_scale, 0f, z * m_scale);
                Vector3 d = vertex - center;
                d.y = 0f;
                if (s.m_rotation) d = inverse * d;
                float distance = s.m_square ? Mathf.Max(Mathf.Abs(d.x), Mathf.Abs(d.z)) : d.magnitude;
                heightmap.GetWorldBaseHeight(vertex, out float baseHeight);
                if (s.m_level && distance <= s.m_levelRadius)
                {
                    m_levelDelta[i] = Mathf.Clamp(level - baseHeight, -c_maxDelta, c_maxDelta);
                    m_smoothDelta[i] = 0f;
                    m_modifiedHeight[i] = true;
                }
                if (s.m_raise && distance <= s.m_raiseRadius)
                {
                    float falloff = s.m_raisePower > 0f ? Mathf.Pow(1f - distance / s.m_raiseRadius, s.m_raisePower) : 1f;
                    m_levelDelta[i] = Mathf.Clamp(m_levelDelta[i] + s.m_raiseDelta * falloff, -c_maxDelta, c_maxDelta);
                    m_modifiedHeight[i] = true;
                }
                if (s.m_smooth && distance <= s.m_smoothRadius)
                {
                    float current = baseHeight + m_levelDelta[i] + m_smoothDelta[i];
                    float weight = Mathf.Pow(1f - distance / s.m_smoothRadius, s.m_smoothPower);
                    m_smoothDelta[i] = Mathf.Clamp(m_smoothDelta[i] + (level - current) * weight, -c_maxDelta, c_maxDelta);
                    m_modifiedHeight[i] = true;
                }
                if (s.m_paintCleared && distance <= s.m_paintRadius)
                {
                    m_paintMask[i] = Color.red;
                    m_modifiedPaint[i] = true;
                }
            }
        m_operations++;
        Save(false);
    }

    // Writes the edits into the ZDO (when owned) and into the heightmap, which is then rebuilt.
    public void Save(bool clearIfUnmodified)
    {
        if (!GetHeightmap()) return;
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner())
        {
            var pkg = new ZPackage();
            pkg.Write(m_operations);
            pkg.Write(m_levelDelta.Length);
            for (int i = 0; i < m_levelDelta.Length; i++)
            {
                pkg.Write(m_modifiedHeight[i]);
                pkg.Write(m_levelDelta[i]);
                pkg.Write(m_smoothDelta[i]);
                pkg.Write(m_modifiedPaint[i]);
                pkg.Write(new Vector3(m_paintMask[i].r, m_paintMask[i].g, m_paintMask[i].b));
            }
            m_nview.GetZDO().Set(ZDOVars.s_terrainModifier, pkg.GetArray());
        }
        Apply();
    }

    private bool Load()
    {
        var data = m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetByteArray(ZDOVars.s_terrainModifier) : null;
        if (data == null) return false;
        var pkg = new ZPackage(data);
        m_operations = pkg.ReadInt();
        int count = pkg.ReadInt();
        if (count != m_levelDelta.Length) return false;
        for (int i = 0; i < count; i++)
        {
            m_modifiedHeight[i] = pkg.ReadBool();
            m_levelDelta[i] = pkg.ReadSingle();
            m_smoothDelta[i] = pkg.ReadSingle();
            m_modifiedPaint[i] = pkg.ReadBool();
            Vector3 c = pkg.ReadVector3();
            m_paintMask[i] = new Color(c.x, c.y, c.z);
        }
        return true;
    }

    private void Apply()
    {
        if (m_hmap.m_heightDeltas == null || m_hmap.m_heightDeltas.Length != m_levelDelta.Length) m_hmap.m_heightDeltas = new float[m_levelDelta.Length];
        for (int i = 0; i < m_levelDelta.Length; i++) m_hmap.m_heightDeltas[i] = m_modifiedHeight[i] ? m_levelDelta[i] + m_smoothDelta[i] : 0f;
        m_hmap.Regenerate();
    }
}
