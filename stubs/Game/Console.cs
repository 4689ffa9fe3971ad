// Stand-in for the game's Console class (host): the in-game console window, a Terminal shown and hidden with F5.
using UnityEngine;

public class Console : Terminal
{
    public static Console instance;
    public bool m_visible;

    protected override void Awake() { base.Awake(); instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    void Update() { if (Input.GetKeyDown(KeyCode.F5)) m_visible = !m_visible; }

    public static bool IsVisible() => instance && instance.m_visible;
}
