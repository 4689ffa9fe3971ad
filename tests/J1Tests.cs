/*
 * Each test starts a world, drives it through simulated input, advances frames, then checks plugin
 * state, agent positions, Time.timeScale or text recorded in GUI.Drawn. Input comes from
 * Input.SetKey and Input.SetMousePosition, and frames pass through Engine.Step or Engine.Run, so a
 * key only takes effect once a step runs while it is held. Start sets the language first because
 * most assertions compare Portuguese text. The helpers project world points through Camera.main to
 * click them, and they read the plugin's private fields through Harmony's Traverse. Recruit builds
 * on Human and then moves the new companion to the requested offset.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using ValheimSquad;
using Xunit;

namespace Rentevex.Tests;

public class J1Tests
{
    [Fact]
    public void J1_1_F8TogglesStrategicButNotWhileConsoleOpen()
    {
        using var w = Start();
        // Start leaves strategic mode on, so the first F8 turns it off.
        Assert.True(Plugin.Strategic);
        Press(KeyCode.F8);
        Assert.False(Plugin.Strategic);
        // F5 opens what the test name calls the console, and an F8 pressed while it is open must
        // leave the flag unchanged; the second F5 closes it again.
        Press(KeyCode.F5);
        Press(KeyCode.F8);
        Assert.False(Plugin.Strategic);
        Press(KeyCode.F5);
        Press(KeyCode.F8);
        Assert.True(Plugin.Strategic);
    }

    [Fact]
    public void J1_2_CameraPansTurnsZoomsAndFocusesHome()
    {
        using var w = Start();
        Vector3 start = Plugin.Instance.ViewFocus;
        // Holding W for 25 frames must move the focus more than 5 units along +z.
        Hold(KeyCode.W, 25);
        Assert.True(Plugin.Instance.ViewFocus.z - start.z > 5f);
        float yaw = Field<float>("yaw");
        // Holding E for 25 frames must turn yaw by 30 degrees, compared to one decimal place.
        Hold(KeyCode.E, 25);
        Assert.Equal(yaw + 30f, Field<float>("yaw"), 1);
        // A single step with a scroll of +5 must bring zoom below 22.
        Input.SetScroll(5f); Engine.Step();
        Assert.True(Field<float>("zoom") < 22f);
        Press(KeyCode.Home); Engine.Run(300);
        Assert.True(Vector3.Distance(Plugin.Instance.ViewFocus, w.Player.transform.position) < 1f);
        // After Home and 300 frames, the camera must sit exactly zoom units from a point 1.5 above
        // the focus, within one decimal place.
        Assert.Equal(Field<float>("zoom"), Vector3.Distance(Camera.main.transform.position, Plugin.Instance.ViewFocus + Vector3.up * 1.5f), 1);
    }

    [Fact]
    public void J1_3_ClickShiftClickBoxAndGroundSelectTombstoneNotice()
    {
        using var w = Start();
        var a = Recruit(w, new Vector3(3, 0, 2)); var b = Recruit(w, new Vector3(6, 0, 2));
        Click(a.Body.GetCenterPoint());
        Assert.Equal(new[] { a.Body }, Group);
        // Shift held during the second click adds to the selection instead of replacing it.
        Input.SetKey(KeyCode.LeftShift, true); Click(b.Body.GetCenterPoint()); Input.SetKey(KeyCode.LeftShift, false);
        Assert.Equal(2, Group.Count);
        // A click on empty ground 4 units left of the player and 4 ahead must clear the whole
        // group.
        Click(w.Player.transform.position + new Vector3(-4, 0, 4));
        Assert.Empty(Group);
        Vector3 p = Camera.main.WorldToScreenPoint(a.Body.GetCenterPoint()), q = Camera.main.WorldToScreenPoint(b.Body.GetCenterPoint());
        // The box spans from the smaller to the larger screen point of the two bodies, padded by
        // 20 pixels in x and 40 in y, so both centers fall inside it.
        Drag(Vector3.Min(p, q) - new Vector3(20, 40), Vector3.Max(p, q) + new Vector3(20, 40));
        Assert.True(Group.SetEquals(new[] { a.Body, b.Body }));
        var grave = new GameObject("grave"); grave.transform.position = w.Player.transform.position + new Vector3(-3, .5f, 3);
        // The grave needs a collider so the click can hit it, and a TombStone so the notice
        // appears.
        grave.AddComponent<BoxCollider>(); grave.AddComponent<TombStone>();
        Click(grave.transform.position);
        Assert.Contains("Lápide: clique com o botão direito para se aproximar e abrir.", GUI.Drawn);
    }

    [Fact]
    public void J1_4_ClickOnStrangerShowsItsName()
    {
        using var w = Start();
        var h = Human(w, new Vector3(3, 0, 2));
        Click(h.Body.GetCenterPoint());
        // A stranger's label starts with its localized name followed by " • Nv ".
        Assert.Contains(GUI.Drawn, t => t.StartsWith(Localization.instance.Localize(h.Body.m_name) + " • Nv "));
    }

    [Fact]
    public void J1_5_RightClickMovesInFormationAttacksHostileSparesFriend()
    {
        using var w = Start();
        var a = Recruit(w, new Vector3(3, 0, 2)); var b = Recruit(w, new Vector3(6, 0, 2));
        SelectBoth(a, b);
        Vector3 goal = Ground(w.Player.transform.position + new Vector3(4, 0, 10));
        // Button 1 is the right click; 600 frames give both recruits time to reach the goal.
        Click(goal, 1); Engine.Run(600);
        Assert.All(new[] { a, b }, x => Assert.True(Flat(x.transform.position - goal) < 2.5f));
        // Both must end within 2.5 flat units of the goal yet more than 1.2 apart, so the
        // formation spreads them out instead of stacking them on one point.
        Assert.True(Flat(a.transform.position - b.transform.position) > 1.2f);
        var friend = Human(w, new Vector3(0, 0, 14));
        Click(friend.Body.GetCenterPoint(), 1);
        // A right click on a non-hostile human must leave the recruit without a combat target.
        Assert.Null(a.CombatTarget);
        Press(KeyCode.Escape);
        var foe = Human(w, new Vector3(8, 0, 14), hostile: true);
        Click(foe.Body.GetCenterPoint(), 1);
        Assert.Equal(foe.Body, a.CombatTarget); Assert.Equal(foe.Body, b.CombatTarget);
    }

    [Fact]
    public void J1_5_RightClickOnAFireFeedsItWoodFromANearbyChest()
    {
        using var w = Start();
        var a = Recruit(w, new Vector3(3, 0, 2));
        var fire = Object.Instantiate(ZNetScene.instance.GetPrefab("fire_pit"), Ground(w.Player.transform.position + new Vector3(3, 0, 6)), Quaternion.identity).GetComponent<Fireplace>();
        var chest = Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), Ground(w.Player.transform.position + new Vector3(5, 0, 6)), Quaternion.identity).GetComponent<Container>();
        // The chest is given the player as creator before wood is put into it.
        chest.GetComponent<Piece>().SetCreator(w.Player.GetPlayerID(), null);
        chest.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 5);
        Click(a.Body.GetCenterPoint());
        Click(fire.transform.position + Vector3.up * .2f, 1);
        float fuel = fire.GetFuel();
        // The loop runs at most 500 frames and stops as soon as the chest no longer holds 5 wood.
        // Because fuel is read before each step, it keeps the value from just before the step in
        // which the wood left.
        for (int i = 0; i < 500 && chest.GetInventory().CountItems("$item_wood") == 5; i++) { fuel = fire.GetFuel(); Engine.Step(); }
        Assert.Equal(4, chest.GetInventory().CountItems("$item_wood"));
        // Exactly one wood must leave the chest, and the fire's fuel must rise by between 0.99 and
        // 1 over that step.
        Assert.InRange(fire.GetFuel() - fuel, .99f, 1f);
    }

    [Fact]
    public void J1_6_RightClickOnLargeMapSendsSelection()
    {
        using var w = Start();
        var a = Recruit(w, new Vector3(3, 0, 2));
        Click(a.Body.GetCenterPoint());
        Press(KeyCode.M); Engine.Run(10);
        Assert.True(Minimap.IsOpen());
        Input.SetMousePosition(new Vector3(968, 546));
        // The goal is the world point the open large map gives for the mouse position at (968,
        // 546).
        Vector3 goal = Minimap.instance.ScreenToWorldPoint(Input.mousePosition);
        // Mouse1 is held for a single step, which sends the selection there.
        Input.SetKey(KeyCode.Mouse1, true); Engine.Step(); Input.SetKey(KeyCode.Mouse1, false);
        Press(KeyCode.M); Engine.Run(600);
        Assert.True(Flat(a.transform.position - goal) < 2f);
    }

    [Fact]
    public void J1_7_XStopsTheSelectedRecruit()
    {
        using var w = Start();
        var a = Recruit(w, new Vector3(3, 0, 2));
        Click(a.Body.GetCenterPoint());
        Click(Ground(w.Player.transform.position + new Vector3(3, 0, 20)), 1);
        Engine.Run(20);
        Vector3 at = a.transform.position;
        // X is pressed while the recruit is still walking toward a goal 20 units ahead, so it must
        // stop within 1.5 flat units of where it was.
        Press(KeyCode.X); Engine.Run(50);
        Assert.Equal("Parado", a.Status);
        Assert.True(Flat(a.transform.position - at) < 1.5f);
        Assert.False(w.Player.IsSitting());
        Press(KeyCode.F8);
        // Once F8 has left strategic mode, X must make the player sit instead.
        Press(KeyCode.X);
        Assert.True(w.Player.IsSitting());
    }

    [Fact]
    public void J1_8_AltLabelClickCollectsOrAsksForSelection()
    {
        using var w = Start();
        var a = Recruit(w, new Vector3(3, 0, 2));
        var wood = Object.Instantiate(ObjectDB.instance.GetItemPrefab("Wood"), Ground(w.Player.transform.position + new Vector3(-3, 0, 5)) + Vector3.up * .2f, Quaternion.identity);
        // The click on empty ground clears any selection, so the first label click happens with
        // nobody selected.
        Click(w.Player.transform.position + new Vector3(-4, 0, 1));
        Input.SetKey(KeyCode.LeftAlt, true); Engine.Run(3);
        string label = Localization.instance.Localize("$item_wood");
        Assert.Contains(label, GUI.Drawn);
        // The click lands 10 pixels above the projected point 0.3 units over the wood, where the
        // Alt label is drawn.
        Vector3 s = Camera.main.WorldToScreenPoint(wood.transform.position + Vector3.up * .3f) + new Vector3(0, 10);
        ClickScreen(s);
        Assert.Contains("Selecione um membro do esquadrão para coletar.", GUI.Drawn);
        Input.SetKey(KeyCode.LeftAlt, false); Engine.Step();
        Click(a.Body.GetCenterPoint());
        Input.SetKey(KeyCode.LeftAlt, true); Engine.Run(3);
        ClickScreen(Camera.main.WorldToScreenPoint(wood.transform.position + Vector3.up * .3f) + new Vector3(0, 10));
        Input.SetKey(KeyCode.LeftAlt, false); Engine.Run(600);
        Assert.True(a.Body.GetInventory().CountItems("$item_wood") > 0);
        // After 600 frames the wood must be in the recruit's inventory, and the dropped object
        // must compare equal to null.
        Assert.True(wood == null);
    }

    [Fact]
    public void J1_9_ShiftAndPaceButtonsCycleThreePaces()
    {
        using var w = Start();
        // Icon maps the pace to 0 for walking, 2 when SyncPace is on and 1 otherwise.
        int Icon() => Plugin.Instance.RequestedMode(w.Player) == MovementMode.Walk ? 0 : Plugin.Instance.SyncPace.Value ? 2 : 1;
        var seen = new List<int>();
        for (int i = 0; i < 3; i++) { seen.Add(Icon()); Press(KeyCode.LeftShift); }
        seen.Add(Icon());
        // Three Shift presses must show three different paces, and the fourth must return to the
        // first, so the cycle has length 3.
        Assert.Equal(3, seen.Take(3).Distinct().Count());
        Assert.Equal(seen[0], seen[3]);
        // The "‹" button steps back one pace, from seen[0] to seen[2]; "›" then steps forward to
        // seen[0] again.
        GUI.Press("‹"); Engine.Run(2);
        Assert.Equal(seen[2], Icon());
        GUI.Press("›"); Engine.Run(2);
        Assert.Equal(seen[0], Icon());
        bool walking = Icon() == 0;
        Press(KeyCode.C);
        // C must flip between walking and not walking, whatever the pace was.
        Assert.Equal(!walking, Icon() == 0);
    }

    [Fact]
    public void J1_10_CtrlStealthAndPostureButtons()
    {
        using var w = Start();
        var a = Recruit(w, new Vector3(3, 0, 2));
        Click(a.Body.GetCenterPoint());
        // Each LeftControl press toggles stealth on the selected recruit.
        Press(KeyCode.LeftControl);
        Assert.True(StealthState.Enabled(a.Body));
        Press(KeyCode.LeftControl);
        Assert.False(StealthState.Enabled(a.Body));
        GUI.Press("Bloquear"); Engine.Run(2);
        Assert.True(CombatPosture.Blocking(a.Body));
        GUI.Press("Distância"); Engine.Run(2);
        Assert.True(CombatPosture.Ranged(a.Body));
        GUI.Press("Defensivo"); Engine.Run(2);
        Assert.True(CombatPosture.Aggressive(a.Body));
        // The first press of "Defensivo" must make Aggressive true and the second must make it
        // false again.
        GUI.Press("Defensivo"); Engine.Run(2);
        Assert.False(CombatPosture.Aggressive(a.Body));
    }

    [Fact]
    public void J1_11_SpacePausesAndResumesButNotInDialogue()
    {
        using var w = Start();
        Press(KeyCode.Space);
        // Space sets the time scale to 0 and draws the pause banner; a second press restores 1.
        Assert.Equal(0f, Time.timeScale);
        Assert.Contains("PAUSA TÁTICA — Espaço para continuar", GUI.Drawn);
        Press(KeyCode.Space);
        Assert.Equal(1f, Time.timeScale);
        NpcDialogue.Open(w.Player, Human(w, new Vector3(2, 0, 0)).Body);
        // One step lets the dialogue open before Space is pressed; then the dialogue must stay
        // visible while the pause request is recorded.
        Engine.Step();
        Press(KeyCode.Space);
        Assert.True(NpcDialogue.Visible && TacticalPause.Requested);
    }

    [Fact]
    public void J1_12_NumberKeysAndButtonsSetSpeed()
    {
        using var w = Start();
        // The number keys 2 and 3 set the time scale directly to 2 and 3.
        Press(KeyCode.Alpha2);
        Assert.Equal(2f, Time.timeScale);
        Press(KeyCode.Alpha3);
        Assert.Equal(3f, Time.timeScale);
        // The buttons "▶", "»" and "»»" set the time scale to 1, 2 and 3.
        GUI.Press("▶"); Engine.Run(2);
        Assert.Equal(1f, Time.timeScale);
        GUI.Press("»"); Engine.Run(2);
        Assert.Equal(2f, Time.timeScale);
        GUI.Press("»»"); Engine.Run(2);
        Assert.Equal(3f, Time.timeScale);
    }

    [Fact]
    public void J1_13_THidesRoofAndRestoresIt()
    {
        using var w = Start();
        // The roof is placed 3 units up and 4 ahead, with a ZNetView, a Piece and a renderer whose
        // shadow mode T changes.
        var roof = new GameObject("wood_roof"); roof.transform.position = w.Player.transform.position + new Vector3(0, 3, 4);
        roof.AddComponent<ZNetView>(); roof.AddComponent<Piece>();
        var renderer = roof.AddComponent<MeshRenderer>();
        Press(KeyCode.T); Engine.Run(2);
        // Hiding switches the roof to shadows only, and the second T brings back
        // ShadowCastingMode.On.
        Assert.Equal(ShadowCastingMode.ShadowsOnly, renderer.shadowCastingMode);
        Press(KeyCode.T); Engine.Run(2);
        Assert.Equal(ShadowCastingMode.On, renderer.shadowCastingMode);
    }

    [Fact]
    public void J1_14_EscapeClosesOnePanelPerPress()
    {
        using var w = Start();
        // F opens the first panel and the "Info" button opens the second one on top of it.
        Press(KeyCode.F);
        GUI.Press("Info"); Engine.Run(2);
        Assert.Contains("FACÇÕES", GUI.Drawn); Assert.Contains("ATRIBUTOS", GUI.Drawn);
        // Each Escape closes only the panel opened last: the factions list goes first, then the
        // attributes.
        Press(KeyCode.Escape);
        Assert.DoesNotContain("FACÇÕES", GUI.Drawn); Assert.Contains("ATRIBUTOS", GUI.Drawn);
        Press(KeyCode.Escape);
        Assert.DoesNotContain("ATRIBUTOS", GUI.Drawn);
    }

    static Started Start()
    {
        var w = new Started();
        Localization.instance.SetLanguage("Portuguese");
        // The mouse is parked at (960, 700) before Home centres the view on the player.
        Input.SetMousePosition(new Vector3(960, 700));
        Press(KeyCode.Home);
        return w;
    }

    /// <summary>
    /// A press takes two frames: one with the key down and one with it up.
    /// </summary>
    static void Press(KeyCode key) { Input.SetKey(key, true); Engine.Step(); Input.SetKey(key, false); Engine.Step(); }
    /// <summary>
    /// A hold lasts frames + 1 steps, because one more step runs after the release.
    /// </summary>
    static void Hold(KeyCode key, int frames) { Input.SetKey(key, true); Engine.Run(frames); Input.SetKey(key, false); Engine.Step(); }
    /// <summary>
    /// Adding the button number to Mouse0 gives the next key code for button 1, which is how
    /// Click(…, 1) becomes a right click.
    /// </summary>
    static void ClickScreen(Vector3 screen, int button = 0) { Input.SetMousePosition(screen); Press(KeyCode.Mouse0 + button); }
    static void Click(Vector3 world, int button = 0) => ClickScreen(Camera.main.WorldToScreenPoint(world), button);
    /// <summary>
    /// The mouse goes down at the first point, moves during the second step and is released on the
    /// third, so the box spans both points.
    /// </summary>
    static void Drag(Vector3 from, Vector3 to)
    {
        Input.SetMousePosition(from); Input.SetKey(KeyCode.Mouse0, true); Engine.Step();
        Input.SetMousePosition(to); Engine.Step(); Input.SetKey(KeyCode.Mouse0, false); Engine.Step();
    }
    static void SelectBoth(SquadAgent a, SquadAgent b)
    {
        Click(a.Body.GetCenterPoint());
        Input.SetKey(KeyCode.LeftShift, true); Click(b.Body.GetCenterPoint()); Input.SetKey(KeyCode.LeftShift, false);
    }
    /// <summary>
    /// The name must match a field of Plugin exactly, because it is read by reflection through
    /// Traverse.
    /// </summary>
    static T Field<T>(string name) => Traverse.Create(Plugin.Instance).Field(name).GetValue<T>();
    static HashSet<Character> Group => Field<HashSet<Character>>("group");
    /// <summary>
    /// Ground replaces y with the terrain height at that x and z.
    /// </summary>
    static Vector3 Ground(Vector3 p) { p.y = ZoneSystem.instance.GetGroundHeight(p); return p; }
    /// <summary>
    /// Flat measures distance while ignoring height, so (3, 5, 4) gives 5.
    /// </summary>
    static float Flat(Vector3 v) { v.y = 0; return v.magnitude; }

    static SquadAgent Human(Started w, Vector3 offset, bool hostile = false)
    {
        var agent = Object.Instantiate(ZNetScene.instance.GetPrefab("VS_Human"), Ground(w.Player.transform.position + offset), Quaternion.identity).GetComponent<SquadAgent>();
        // One frame passes between spawning and Initialize.
        Engine.Step();
        agent.Initialize(hostile);
        return agent;
    }

    static SquadAgent Recruit(Started w, Vector3 offset)
    {
        // The recruit always spawns 1.5 units to the player's side, whatever the offset, and is
        // moved to the offset only after recruiting succeeds.
        var agent = Human(w, new Vector3(1.5f, 0, 0));
        agent.GetComponent<ZNetView>().GetZDO().Set("vs_recruit_agreed", true);
        w.Player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Coins"), 999);
        // The agreement flag in its ZDO and 999 coins come first, and then RecruitBy must return
        // the Portuguese success message.
        Assert.Equal("Companheiro recrutado!", agent.RecruitBy(w.Player));
        agent.transform.position = Ground(w.Player.transform.position + offset);
        Engine.Run(2);
        return agent;
    }
}
