// Stand-in for the game's PlayerProfile class (host): the saved character's name and id.
public class PlayerProfile
{
    public string m_playerName = "Stranger";
    public long m_playerID;

    public PlayerProfile(string name = "Stranger", long playerID = 0)
    {
        m_playerName = name;
        m_playerID = playerID != 0 ? playerID : System.Math.Abs(System.DateTime.Now.Ticks % 1000000000L) + 1;
    }

    public long GetPlayerID() => m_playerID;
    public string GetName() => m_playerName;
}
