// Stand-in for the game's KeyHints class (host): the on-screen key hint panel, shown while hints are enabled and the player holds a weapon.
using UnityEngine;

public class KeyHints : MonoBehaviour
{
    public static KeyHints instance;
    public bool m_keyHintsEnabled = true;
    public GameObject m_combatHints;

    private void Awake()
    {
        instance = this;
        m_combatHints = new GameObject("CombatHints");
        m_combatHints.transform.SetParent(transform, false);
        m_combatHints.SetActive(false);
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    private void Update() => UpdateHints();

    public void UpdateHints()
    {
        Player player = Player.m_localPlayer;
        m_combatHints.SetActive(m_keyHintsEnabled && player && !player.IsDead() && !InventoryGui.IsVisible() && player.GetCurrentWeapon() != null);
    }
}
