// Stand-in for the game's UnifiedPopup class (host): a stack of popups; the top one is drawn with its buttons.
using System.Collections.Generic;
using UnityEngine;

public class UnifiedPopup : MonoBehaviour
{
    private static UnifiedPopup instance;
    public string m_yesText = "Yes";
    public string m_noText = "No";
    private readonly Stack<PopupBase> m_popups = new Stack<PopupBase>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsAvailable() => instance;
    public static bool IsVisible() => instance && instance.m_popups.Count > 0;
    public static void Push(PopupBase popup) { if (instance && popup != null) instance.m_popups.Push(popup); }
    public static void Pop() { if (IsVisible()) instance.m_popups.Pop(); }

    private void OnGUI()
    {
        if (m_popups.Count == 0) return;
        var popup = m_popups.Peek();
        var box = new Rect(Screen.width / 2f - 200f, Screen.height / 2f - 80f, 400f, 160f);
        GUI.Box(box, popup.m_header);
        GUI.Label(new Rect(box.x + 10f, box.y + 30f, box.width - 20f, 70f), popup.m_text);
        if (popup is YesNoPopup question)
        {
            if (GUI.Button(new Rect(box.x + 40f, box.y + 110f, 140f, 30f), m_yesText)) question.m_yesCallback?.Invoke();
            else if (GUI.Button(new Rect(box.x + 220f, box.y + 110f, 140f, 30f), m_noText)) question.m_noCallback?.Invoke();
        }
    }
}
