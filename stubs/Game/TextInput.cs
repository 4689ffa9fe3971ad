// Stand-in for the game's TextInput class (host): the text prompt; while visible it holds the topic, the text and where the accepted text goes.
using System;
using UnityEngine;

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public string m_topic = "";
    public string m_text = "";
    public int m_charLimit;
    private bool m_visible;
    private Action<string> m_onAccept;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance && instance.m_visible;

    public void RequestText(string topic, string text, int charLimit, Action<string> onAccept)
    {
        m_topic = topic;
        m_text = text ?? "";
        m_charLimit = charLimit;
        m_onAccept = onAccept;
        m_visible = true;
    }

    public void Accept(string text)
    {
        if (!m_visible) return;
        m_visible = false;
        if (m_charLimit > 0 && text != null && text.Length > m_charLimit) text = text.Substring(0, m_charLimit);
        m_onAccept?.Invoke(text ?? "");
        m_onAccept = null;
    }

    public void Hide() { m_visible = false; m_onAccept = null; }
}
