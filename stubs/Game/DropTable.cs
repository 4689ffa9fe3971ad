// Stand-in for the game's DropTable class (host): weighted drops with counts and a chance.
using System.Collections.Generic;
using UnityEngine;

public class DropTable
{
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin, m_stackMax;
        public float m_weight;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1, m_dropMax = 1;
    public float m_dropChance = 1f;

    // Rolls the chance, then draws between m_dropMin and m_dropMax entries by weight.
    public List<KeyValuePair<GameObject, int>> GetDropList()
    {
        var result = new List<KeyValuePair<GameObject, int>>();
        if (m_drops.Count == 0 || Random.value > m_dropChance) return result;
        float total = 0f;
        foreach (DropData drop in m_drops) total += Mathf.Max(0f, drop.m_weight);
        int count = Random.Range(m_dropMin, m_dropMax + 1);
        for (int i = 0; i < count && total > 0f; i++)
        {
            float roll = Random.Range(0f, total);
            foreach (DropData drop in m_drops)
            {
                roll -= Mathf.Max(0f, drop.m_weight);
                if (roll > 0f) continue;
                result.Add(new KeyValuePair<GameObject, int>(drop.m_item, Random.Range(drop.m_stackMin, drop.m_stackMax + 1)));
                break;
            }
        }
        return result;
    }
}
