// Stand-in for the game's ByUsagePieceList class (host): groups a piece table's available pieces under tags (here their category).
using System.Collections.Generic;
using UnityEngine;

public class ByUsagePieceList
{
    public List<int> m_availableTags = new List<int>();

    static IEnumerable<Piece> Available(PieceTable pieceTable)
    {
        if (!pieceTable) yield break;
        foreach (GameObject entry in pieceTable.m_pieces)
        {
            Piece piece = entry ? entry.GetComponent<Piece>() : null;
            if (piece && pieceTable.IsPieceAvailable(piece)) yield return piece;
        }
    }

    public void UpdateAvailableTags(PieceTable pieceTable)
    {
        m_availableTags.Clear();
        foreach (Piece piece in Available(pieceTable))
            if (!m_availableTags.Contains((int)piece.m_category)) m_availableTags.Add((int)piece.m_category);
    }

    public string GetTagDisplayName(int index) => index >= 0 && index < m_availableTags.Count ? ((Piece.PieceCategory)m_availableTags[index]).ToString() : "";

    public void GetAvailablePiecesWithTag(int tag, PieceTable pieceTable, IList<Piece> pieces)
    {
        foreach (Piece piece in Available(pieceTable))
            if ((int)piece.m_category == tag) pieces.Add(piece);
    }
}
