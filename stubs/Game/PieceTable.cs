// Stand-in for the game's PieceTable class (host): the pieces a build tool offers, which of them are available, and the selected one.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Available pieces form one flat list laid out row by row, m_gridWidth wide, and the selection is
/// a grid cell mapped into that list; the game keeps a separate list and selection for each
/// category.
/// </summary>
public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public List<Piece.PieceCategory> m_categories = new List<Piece.PieceCategory>();
    public List<string> m_categoryLabels = new List<string>();
    public int m_gridWidth = 15;
    public int m_gridHeight = 6;
    public bool m_canRemovePieces = true;
    public bool m_canRemoveFeasts;
    public bool m_hideAdvancedMenu;
    public Skills.SkillType m_skill = Skills.SkillType.None;
    public List<Piece> m_availablePieces = new List<Piece>();
    public Vector2Int m_selectedPiece;

    // A piece is available when enabled and either known or free to place; with hideUnavailable it must also be affordable.
    public void UpdateAvailable(HashSet<string> knownRecipies, Player player, bool hideUnavailable, bool noPlacementCost)
    {
        m_availablePieces.Clear();
        foreach (GameObject go in m_pieces)
        {
            Piece piece = go ? go.GetComponent<Piece>() : null;
            if (!piece || !piece.m_enabled) continue;
            if (!noPlacementCost && (knownRecipies == null || !knownRecipies.Contains(piece.m_name))) continue;
            if (hideUnavailable && !noPlacementCost && player && !player.HaveRequirements(piece, Player.RequirementMode.CanBuild)) continue;
            m_availablePieces.Add(piece);
        }
    }

    public bool IsPieceAvailable(Piece piece) => piece && m_availablePieces.Contains(piece);

    public int GetSelectedIndex() => m_selectedPiece.y * m_gridWidth + m_selectedPiece.x;

    public void SetSelected(Vector2Int p) => m_selectedPiece = p;

    public bool SetSelected(Piece piece)
    {
        int index = m_availablePieces.IndexOf(piece);
        if (index < 0) return false;
        m_selectedPiece = new Vector2Int(index % m_gridWidth, index / m_gridWidth);
        return true;
    }

    public Piece GetSelectedPiece()
    {
        int index = GetSelectedIndex();
        return index >= 0 && index < m_availablePieces.Count ? m_availablePieces[index] : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject GetSelectedPrefab()
    {
        Piece piece = GetSelectedPiece();
        return piece ? piece.gameObject : null;
    }
}
