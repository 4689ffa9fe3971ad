// Stand-in for the game's BuildUi class (host): the build menu panel and its recently used pieces.
using System.Collections.Generic;
using UnityEngine;

public class BuildUi : MonoBehaviour
{
    public List<Piece> m_recentPieces = new List<Piece>();
    public int m_maxRecentPieces = 8;

    public void OpenBuildMenu() => gameObject.SetActive(true);
    public void Close() => gameObject.SetActive(false);
    public bool IsOpen() => gameObject.activeInHierarchy;

    public void AddRecentPiece(Piece piece)
    {
        if (!piece) return;
        m_recentPieces.Remove(piece);
        m_recentPieces.Insert(0, piece);
        while (m_recentPieces.Count > m_maxRecentPieces) m_recentPieces.RemoveAt(m_recentPieces.Count - 1);
    }
}
