/*
 * Gives the player a private copy of a source piece table for construction. The copy adds a
 * demolition piece and, optionally, house and mining tools. Begin sets the shared static session,
 * Bind swaps the copy into the player, and Refresh recomputes which pieces are available. End
 * restores the previous table and clears everything, and Begin calls End first, so at most one
 * session exists. PointerOn tells whether the mouse is over the build menu or its info HUD.
 */
using System.Reflection;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ValheimSquad;

public static class NativeBuildMenu
{
    /// <summary>
    /// Private Player and Hud fields, reached through reflection.
    /// </summary>
    private static readonly FieldInfo Table = AccessTools.Field(typeof(Player), "m_buildPieces"), Known = AccessTools.Field(typeof(Player), "m_knownRecipes"), Ui = AccessTools.Field(typeof(Hud), "m_buildUi"), Info = AccessTools.Field(typeof(Hud), "m_buildHud");
    private static Player owner;
    /// <summary>
    /// previous is restored by End, and current is the private copy.
    /// </summary>
    private static PieceTable previous, current;
    private static GameObject root;
    private static readonly List<RaycastResult> hits = [];
    private static EventSystem system;
    public static Piece DemolitionTool { get; private set; }
    public static bool IsDemolition(Piece piece) => piece && piece == DemolitionTool;
    public static bool Active => Plugin.Instance && Plugin.Instance.ConstructionActive && owner;
    public static bool Bound => owner && current;
    public static BuildUi Menu => Hud.instance ? Ui.GetValue(Hud.instance) as BuildUi : null;
    public static bool Visible => Active && Menu && Menu.gameObject.activeInHierarchy;
    /// <summary>Creates the one isolated Valheim table used by every construction family.</summary>
    public static PieceTable Begin(Player player, PieceTable source, bool demolition = true, bool mining = false)
    {
        // Ends any earlier session first, restoring its player's table.
        End();
        owner = player; previous = Table.GetValue(player) as PieceTable;
        // The holder stays inactive and owns the table and the demolition tool, and End destroys
        // it.
        root = new GameObject("VS_NativeConstructionTable"); root.SetActive(false); current = root.AddComponent<PieceTable>();
        foreach (var name in new[] { "m_gridWidth", "m_gridHeight", "m_pieces", "m_categories", "m_categoryLabels", "m_canRemovePieces", "m_canRemoveFeasts", "m_skill", "m_hideAdvancedMenu" })
            BuildTableSettings.Copy(AccessTools.Field(typeof(PieceTable), name), source, current);
        // Drops null entries and the native remove piece, because the demolition piece takes over
        // that role.
        current.m_pieces.RemoveAll(p => !p || p.GetComponent<Piece>()?.m_removePiece == true);
        if (demolition)
        {
            var tool = new GameObject("VS_DemolitionTool"); tool.SetActive(false); tool.transform.SetParent(root.transform, false);
            DemolitionTool = tool.AddComponent<Piece>();
            DemolitionTool.m_name = "Desmontar"; DemolitionTool.m_description = "Clique numa estrutura para desmontar e devolver os materiais no chão. Baús precisam estar vazios.";
            DemolitionTool.m_enabled = true; DemolitionTool.m_removePiece = false; DemolitionTool.m_repairPiece = false; DemolitionTool.m_canRotate = false;
            DemolitionTool.m_category = Piece.PieceCategory.Misc; DemolitionTool.m_resources = [];
            foreach (var entry in source.m_pieces)
            {
                var candidate = entry ? entry.GetComponent<Piece>() : null;
                // Borrows the icon of the source's first repair piece.
                if (candidate && candidate.m_repairPiece) { DemolitionTool.m_icon = candidate.m_icon; break; }
            }
            current.m_pieces.Add(tool);
            HouseBuilding.AddTool(current);
        }
        if (mining) MiningPit.AddTool(current);
        Bind(); Refresh(); return current;
    }
    public static void Bind()
    {
        if (!Bound) return;
        // If something else reassigned the table, that table becomes the one to restore, and ours
        // is put back.
        var live = Table.GetValue(owner) as PieceTable; if (live != current) { previous = live; Table.SetValue(owner, current); }
    }
    /// <summary>Keeps placeable pieces hidden by Valheim's own discovery logic.</summary>
    public static void Refresh()
    {
        if (!Bound) return;
        // A copy, so adding tool names never changes the player's real known set.
        var known = new HashSet<string>((HashSet<string>)Known.GetValue(owner));
        foreach (var entry in current.m_pieces)
        { var candidate = entry ? entry.GetComponent<Piece>() : null; if (candidate && (candidate.m_repairPiece || candidate == DemolitionTool || MiningPit.IsTool(candidate) || HouseBuilding.IsTool(candidate))) known.Add(candidate.m_name); }
        current.UpdateAvailable(known, owner, false, false);
    }
    public static bool Unlocked(Piece piece) => current && piece && current.IsPieceAvailable(piece);
    public static void Show() { if (!Bound || !Menu) return; Bind(); Refresh(); Menu.OpenBuildMenu(); }
    public static void Hide() { if (Menu) Menu.Close(); }
    public static void End()
    {
        HouseBuilding.Clear();
        BuildHudPosition.Restore();
        // Restores only if our table is still the one assigned.
        if (owner) { Hide(); if (Table.GetValue(owner) as PieceTable == current) Table.SetValue(owner, previous); }
        if (root) Object.Destroy(root);
        root = null; current = null; previous = null; owner = null; DemolitionTool = null; hits.Clear(); pointer = null; system = null;
    }
    private static PointerEventData pointer;
    public static bool PointerOn()
    {
        // An open build menu always counts as under the pointer; otherwise a UI raycast checks the
        // build info HUD.
        if (!Active) return false; if (Visible) return true;
        var section = Hud.instance ? Info.GetValue(Hud.instance) as GameObject : null; if (!section || !section.activeInHierarchy || !EventSystem.current) return false;
        // The pointer event is rebuilt whenever the current EventSystem changes.
        if (system != EventSystem.current) { system = EventSystem.current; pointer = new PointerEventData(system); }
        pointer.position = Input.mousePosition; hits.Clear(); system.RaycastAll(pointer, hits);
        foreach (var hit in hits) if (hit.gameObject && hit.gameObject.transform.IsChildOf(section.transform)) { hits.Clear(); return true; }
        hits.Clear(); return false;
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.SetupPlacementGhost))]
internal static class NoDuplicateNativeBuildGhost
{
    /// <summary>
    /// While a session is bound, the native placement ghost is set up only inside a BuildNative
    /// scope.
    /// </summary>
    private static bool Prefix() => !NativeBuildMenu.Bound || BuildNative.Scoped;
}
