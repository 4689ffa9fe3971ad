// Stand-in for the game's SpawnSystemList class (host): a list of spawn entries a spawn system uses.
using System.Collections.Generic;
using UnityEngine;

public class SpawnSystemList : MonoBehaviour
{
    public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>();
}
