// Stand-in for the game's EnvSetup class (host): one weather environment and what it does to characters.
using UnityEngine;

public class EnvSetup
{
    public string m_name = "";
    public bool m_isCold, m_isColdAtNight, m_isFreezing, m_isFreezingAtNight, m_isWet;
    public GameObject[] m_psystems = new GameObject[0];
}
