// Stand-in for the game's SE_Rested class (host): the Rested effect, whose duration grows with the comfort level.
using UnityEngine;

public class SE_Rested : SE_Stats
{
    public float m_baseTTL = 480f;
    public float m_TTLPerComfortLevel = 60f;

    public override void Setup(Character character)
    {
        int comfort = character is Player player ? player.GetComfortLevel() : 1;
        m_ttl = m_baseTTL + (Mathf.Max(1, comfort) - 1) * m_TTLPerComfortLevel;
        base.Setup(character);
    }

    // 1, plus 1 under a roof, plus the comfort of the pieces within 10 m.
    public static int CalculateComfortLevel(bool inShelter, Vector3 position)
    {
        int level = 1 + (inShelter ? 1 : 0);
        foreach (Piece piece in Piece.s_allPieces)
            if (piece && piece.m_comfort > 0 && Vector3.Distance(piece.transform.position, position) < 10f) level += piece.m_comfort;
        return level;
    }
}
