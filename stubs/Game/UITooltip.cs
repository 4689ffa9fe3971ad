// Stand-in for the game's UITooltip class (host): a UI element's tooltip; one tooltip object is shown at a time for the current element.
using UnityEngine;

public class UITooltip : MonoBehaviour
{
    public static GameObject m_tooltip;
    public static UITooltip m_current;
    public GameObject m_tooltipPrefab;
    public string m_text = "";
    public string m_topic = "";

    public void Set(string topic, string text) { m_topic = topic; m_text = text; }

    // Shows this element's tooltip, creating the shared tooltip object from the prefab once.
    public void Show()
    {
        if (!m_tooltip && m_tooltipPrefab) m_tooltip = Instantiate(m_tooltipPrefab, transform.root);
        if (!m_tooltip) return;
        m_current = this;
        m_tooltip.SetActive(true);
    }

    public static void HideTooltip()
    {
        if (m_tooltip) m_tooltip.SetActive(false);
        m_current = null;
    }

    private void OnDisable() { if (m_current == this) HideTooltip(); }
}
