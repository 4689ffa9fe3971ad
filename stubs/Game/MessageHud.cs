// Stand-in for the game's MessageHud class (host): on-screen messages; the last one is kept and written to standard output.
using System.Runtime.CompilerServices;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance { get; private set; }
    public MessageType m_lastType;
    public string m_lastMessage = "";
    public int m_lastAmount;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool showIconAsPrefix = false, bool ignoreQueue = false)
    {
        if (string.IsNullOrEmpty(text)) return;
        m_lastType = type;
        m_lastAmount = amount;
        m_lastMessage = Localization.instance.Localize(text);
        System.Console.WriteLine("[" + type + "] " + m_lastMessage + (amount > 1 ? " x" + amount : ""));
    }
}
