// Stand-in for the game's EffectList class (host): a list of effect prefabs spawned together.
using System.Collections.Generic;
using UnityEngine;

public class EffectList
{
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_attach;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>
    /// This stub ignores variant and owner; the game's EffectList uses variant to pick which
    /// effects spawn.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID owner = default)
    {
        var created = new List<GameObject>();
        if (m_effectPrefabs == null) return created.ToArray();
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (effect == null || !effect.m_enabled || !effect.m_prefab) continue;
            GameObject instance = Object.Instantiate(effect.m_prefab, basePos, baseRot);
            if (effect.m_attach && baseParent) instance.transform.SetParent(baseParent, true);
            if (scale != 1f) instance.transform.localScale = instance.transform.localScale * scale;
            created.Add(instance);
        }
        return created.ToArray();
    }
}
