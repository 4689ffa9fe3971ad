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

    // The piece grid: each available piece of the local player's table is a button; choosing one selects it and closes the menu.
    private void OnGUI()
    {
        Player player = Player.m_localPlayer;
        PieceTable table = player ? player.m_buildPieces : null;
        if (!table) return;
        for (int i = 0; i < table.m_availablePieces.Count; i++)
        {
            if (!GUI.Button(new Rect(400f + 130f * (i % 8), 200f + 40f * (i / 8), 120f, 34f), Localization.instance.Localize(table.m_availablePieces[i].m_name))) continue;
            player.SetSelectedPiece(new Vector2Int(i % table.m_gridWidth, i / table.m_gridWidth));
            Close();
            return;
        }
    }

    public void AddRecentPiece(Piece piece)
    {
        if (!piece) return;
        m_recentPieces.Remove(piece);
        m_recentPieces.Insert(0, piece);
        while (m_recentPieces.Count > m_maxRecentPieces) m_recentPieces.RemoveAt(m_recentPieces.Count - 1);
    }
}
