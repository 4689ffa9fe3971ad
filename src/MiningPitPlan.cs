/*
 * Holds a stepped pit's floor and entry heights and step count; per-row heights come from
 * MiningPitRules.Profile. Example: 3 steps give EntryZ 9, MaxZ 11.
 */
namespace ValheimSquad;
using HarmonyLib;
using UnityEngine;

internal sealed class MiningPitPlan
{
    internal UnityEngine.Vector3 Point;
    internal float Floor, Entry;
    internal int Steps; // alturas de acesso eretas; a entrada final é um acréscimo
    internal float EntryZ => 3 + Steps * 2;
    internal float MaxZ => EntryZ + 2;
    internal float Rise => (Entry - Floor) / Steps;
    internal float Height(float z) => MiningPitRules.Profile(Floor, Entry, EntryZ, z);
    /// <summary>
    /// Even rows dig at the odd row below; rows from EntryZ dig to the entry.
    /// </summary>
    internal float DigHeight(int z) => z >= EntryZ ? Entry - .1f : Height(z % 2 == 0 ? z - 1 : z) - .1f;
}
