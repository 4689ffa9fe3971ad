// Stand-in for the game's EnemyHud class (host): name labels over nearby characters.
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class EnemyHud : MonoBehaviour
{
    public class HudData
    {
        public Character m_character;
        public GameObject m_gui;
        public TMP_Text m_name;
    }

    public static EnemyHud instance;
    public float m_maxShowDistance = 10f;
    public Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    void LateUpdate() { if (Player.m_localPlayer) UpdateHuds(Player.m_localPlayer, Time.deltaTime); }

    public bool TestShow(Character c, bool isVisible)
    {
        Player player = Player.m_localPlayer;
        return isVisible && c && player && c != player && !c.IsDead()
            && (c.IsBoss() || Vector3.Distance(player.transform.position, c.transform.position) < m_maxShowDistance);
    }

    public void UpdateHuds(Player player, float dt)
    {
        foreach (Character c in Character.GetAllCharacters())
            if (c && !m_huds.ContainsKey(c) && TestShow(c, true)) ShowHud(c);
        foreach (Character c in new List<Character>(m_huds.Keys))
        {
            if (!c || !TestShow(c, true)) { RemoveCharacterHud(c); continue; }
            m_huds[c].m_name.text = c.m_name;
            m_huds[c].m_gui.transform.position = c.transform.position + Vector3.up * 2f;
        }
    }

    /// <summary>
    /// This stub builds a bare name label, while the game's EnemyHud instantiates a hud prefab that
    /// also shows a health bar.
    /// </summary>
    void ShowHud(Character c)
    {
        var gui = new GameObject("EnemyHud " + c.m_name);
        gui.transform.SetParent(transform, false);
        m_huds[c] = new HudData { m_character = c, m_gui = gui, m_name = gui.AddComponent<TMP_Text>() };
    }

    public void RemoveCharacterHud(Character c)
    {
        if (ReferenceEquals(c, null) || !m_huds.TryGetValue(c, out HudData hud)) return;
        if (hud.m_gui) Destroy(hud.m_gui);
        m_huds.Remove(c);
    }
}
