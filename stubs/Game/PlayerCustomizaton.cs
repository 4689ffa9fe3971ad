// Stand-in for the game's PlayerCustomizaton class (host): the character-creation panel's skin and hair colour ranges.
using System.Runtime.CompilerServices;
using UnityEngine;

public class PlayerCustomizaton : MonoBehaviour
{
    public Color m_skinColor0 = new Color(1f, 0.87f, 0.77f);
    public Color m_skinColor1 = new Color(0.45f, 0.3f, 0.2f);
    public Color m_hairColor0 = new Color(1f, 0.9f, 0.6f);
    public Color m_hairColor1 = new Color(0.2f, 0.1f, 0.05f);
    public float m_hairMinLevel = 0.5f;
    public float m_hairMaxLevel = 1f;
    public bool m_shown;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnEnable() => m_shown = true;
    void OnDisable() => m_shown = false;
}
