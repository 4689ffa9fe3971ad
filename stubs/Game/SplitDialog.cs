// Stand-in for the game's SplitDialog class (host): the stack split dialog, active while its panel is shown.
using UnityEngine;

public class SplitDialog : MonoBehaviour
{
    public GameObject m_panel;

    public bool IsActive => m_panel && m_panel.activeSelf;
    public void Show() { if (m_panel) m_panel.SetActive(true); }
    public void Close() { if (m_panel) m_panel.SetActive(false); }
}
