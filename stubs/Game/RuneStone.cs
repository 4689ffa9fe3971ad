// Stand-in for the game's RuneStone class (host): a stone whose text the reader gets as a message and whose lore is recorded as read.
using System.Runtime.CompilerServices;
using UnityEngine;

public class RuneStone : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Runestone";
    public string m_text = "";
    public string m_label = "";
    public string m_topic = "";
    public Humanoid m_lastReader;

    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !character) return false;
        m_lastReader = character;
        character.Message(MessageHud.MessageType.Center, m_text);
        if (character is Player player && !string.IsNullOrEmpty(m_label)) player.m_customData["rune_" + m_label] = m_topic;
        return true;
    }
}
