// Stand-in for the game's Chat class (host): the chat window, a Terminal that can hold keyboard focus.
using UnityEngine;

public class Chat : Terminal
{
    public static Chat instance;
    public bool m_focused;

    protected override void Awake() { base.Awake(); instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    // Return opens the input line and a second Return (or Escape) closes it.
    void Update()
    {
        if (Input.GetKeyDown(KeyCode.Return)) m_focused = !m_focused;
        else if (m_focused && Input.GetKeyDown(KeyCode.Escape)) m_focused = false;
    }

    public bool HasFocus() => m_focused;
}
