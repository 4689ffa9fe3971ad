// Stand-in for the game's StoreGui class (host): the trader window; only whether it is shown.
using UnityEngine;

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    public GameObject m_rootPanel;
    private bool m_visible;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance && instance.m_visible;
    public void Show() { m_visible = true; if (m_rootPanel) m_rootPanel.SetActive(true); }
    public void Hide() { m_visible = false; if (m_rootPanel) m_rootPanel.SetActive(false); }
}
