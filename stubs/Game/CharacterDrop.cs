// Stand-in for the game's CharacterDrop class (host): what a creature drops when it dies.
using System.Collections.Generic;
using UnityEngine;

public class CharacterDrop : MonoBehaviour
{
    public DropTable m_drops = new DropTable();

    public List<KeyValuePair<GameObject, int>> GenerateDropList() => m_drops.GetDropList();

    public void OnDeath()
    {
        foreach (KeyValuePair<GameObject, int> drop in GenerateDropList())
            for (int i = 0; i < drop.Value && drop.Key; i++)
                Instantiate(drop.Key, transform.position + Vector3.up * 0.5f + Random.insideUnitSphere * 0.5f, Quaternion.identity);
    }
}
