// Stand-in for the game's Menu class (host): the escape menu, opened and closed with Escape.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Menu : MonoBehaviour
{
    public static Menu instance { get; private set; }
    public bool m_visible;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance && instance.m_visible;
    public void Show() => m_visible = true;
    public void Hide() => m_visible = false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape)) m_visible = !m_visible;
    }
}
