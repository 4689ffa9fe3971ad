// Stand-in for the game's TerrainModifier class (host): only the static switch that makes newly placed modifiers apply at once.
using UnityEngine;

public class TerrainModifier : MonoBehaviour
{
    public static bool s_triggerOnPlaced;

    public static void SetTriggerOnPlaced(bool trigger) => s_triggerOnPlaced = trigger;
}
