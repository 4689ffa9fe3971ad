/*
 * Checks the squad's user interface in Portuguese: the unit inventory opened with Tab and crafting
 * from it, the info panel and roster cards, the help text, minimap pins and death records, order
 * and cold notices, destroying an item stack, and texts that follow the game language. Most tests
 * call Recruit, which makes a spawned human a companion without the dialogue, and then act through
 * simulated clicks and keys, running frames so the game can answer. The class has no Dispose, so
 * tests that change the language or load extra objects leave that state as they find it or reset
 * it themselves.
 */
using System.Linq;
using UnityEngine;
using ValheimSquad;
using Xunit;

namespace Rentevex.Tests;

public class J6Tests
{
    /// <summary>
    /// Keeps the key down for one frame and up for one frame, so the game sees a single press and
    /// release.
    /// </summary>
    static void Key(KeyCode key) { Input.SetKey(key, true); Engine.Step(); Input.SetKey(key, false); Engine.Step(); }
    static void Press(string text, int frames = 2) { GUI.Press(text); Engine.Run(frames); }
    static void RunUntil(System.Func<bool> done, int max = 1500) { for (int i = 0; i < max && !done(); i++) Engine.Step(); }

    static void Click(KeyCode button, Vector3 world, int hold = 1)
    {
        Input.SetMousePosition(Camera.main.WorldToScreenPoint(world));
        Input.SetKey(button, true); Engine.Run(hold);
        // Runs two frames after the release, where the J5 tests run one.
        Input.SetKey(button, false); Engine.Run(2);
    }

    static Character Spawn()
    {
        var before = Character.GetAllCharacters().ToList();
        Started.Type("squad_spawn neutro 1");
        // Returns the bare Character, which lets tests use humans that are never recruited as
        // strangers.
        return Character.GetAllCharacters().Except(before).Single();
    }

    /// <summary>Portuguese game, camera on the survivor, and a human recruited through its own path beside the survivor.</summary>
    static SquadAgent Recruit(Player player)
    {
        Localization.instance.SetLanguage("Portuguese");
        Input.SetMousePosition(new Vector3(Screen.width / 2f, Screen.height / 2f));
        Key(KeyCode.Home);
        var npc = Spawn().GetComponent<SquadAgent>();
        npc.transform.position = player.transform.position + Vector3.right * 2f;
        npc.GetComponent<ZNetView>().GetZDO().Set("vs_recruit_agreed", true);
        // Gives exactly the recruitment cost, so the player's coin count comes back to what it was
        // before.
        player.GetInventory().AddItem(ZNetScene.instance.GetPrefab("Coins"), npc.RecruitmentCost);
        Assert.Equal("Companheiro recrutado!", npc.RecruitBy(player));
        Engine.Run(20);
        return npc;
    }

    [Fact]
    public void J6_1_TabShowsRecruitInventoryAndBenchCraftsFromIt()
    {
        using var w = new Started();
        var npc = Recruit(w.Player);
        var gui = InventoryGui.instance;
        // Selecting the recruit makes Tab open the inventory on its grid and name instead of the
        // player's.
        Click(KeyCode.Mouse0, npc.Body.GetCenterPoint());
        Key(KeyCode.Tab);
        Assert.True(InventoryGui.IsVisible());
        Assert.Same(npc.Body.GetInventory(), gui.m_playerGrid.GetInventory());
        Assert.Equal(npc.Body.m_name, gui.m_playerName.text);
        Key(KeyCode.Tab);
        Assert.False(InventoryGui.IsVisible());

        var bench = Object.Instantiate(ZNetScene.instance.GetPrefab("piece_workbench"), npc.transform.position + new Vector3(4f, 0f, 3f), Quaternion.identity);
        npc.Body.GetInventory().AddItem(ZNetScene.instance.GetPrefab("Dandelion"), 1);
        npc.Body.GetInventory().AddItem(ZNetScene.instance.GetPrefab("Raspberry"), 1);
        // Right-clicking the bench sends the selected recruit to it; the status label confirms
        // that the bench is open.
        Click(KeyCode.Mouse1, bench.transform.position + Vector3.up * .5f);
        RunUntil(InventoryGui.IsVisible);
        Assert.Equal("Bancada aberta", npc.Status);
        int bandages = npc.Body.GetInventory().CountItems(Bandages.ItemName), own = w.Player.GetInventory().CountItems(Bandages.ItemName);
        // Crafting draws from and adds to the recruit's inventory: its bandages rise by one, the
        // dandelion is used up, and the player's count does not change.
        gui.OnCraftPressed();
        Engine.Run(150);
        Assert.Equal(bandages + 1, npc.Body.GetInventory().CountItems(Bandages.ItemName));
        Assert.Equal(0, npc.Body.GetInventory().CountItems("$item_dandelion"));
        Assert.Equal(own, w.Player.GetInventory().CountItems(Bandages.ItemName));
        Key(KeyCode.Tab);
        var stranger = Spawn();
        Click(KeyCode.Mouse0, stranger.GetCenterPoint());
        // A stranger who was never recruited cannot open its inventory; only the read-only label
        // is shown.
        Key(KeyCode.Tab);
        Assert.False(InventoryGui.IsVisible());
        Assert.Contains("CONSULTA", GUI.Drawn);
    }

    [Fact]
    public void J6_2_InfoPanelSheetAndRosterCards()
    {
        using var w = new Started();
        var npc = Recruit(w.Player);
        var stranger = Spawn();
        // The roster card is name • Nv level; on the selected unit's card more fields follow
        // another " • ".
        string card = npc.Body.m_name + " • Nv " + npc.Body.GetComponent<Individual>().Data.Level;
        Click(KeyCode.Mouse0, npc.Body.GetCenterPoint());
        Assert.Contains(GUI.Drawn, t => t.StartsWith(card + " • "));
        Assert.Contains("Consciente", GUI.Drawn);
        Assert.Contains("Sangue", GUI.Drawn);
        Assert.Contains(card, GUI.Drawn);
        Assert.Contains("Survivor • Nv 1", GUI.Drawn);
        Press("Itens");
        Press("Info");
        Assert.Contains("PERSONAGEM", GUI.Drawn);
        // The Info sheet writes the same name and level with "·" between them instead of "•".
        Assert.Contains(npc.Body.m_name + " · Nv " + npc.Body.GetComponent<Individual>().Data.Level, GUI.Drawn);
        Press("Itens");
        Click(KeyCode.Mouse0, stranger.GetCenterPoint());
        Press("Info");
        Assert.Contains("CONSULTA", GUI.Drawn);
        // For a stranger the sheet becomes read-only and the character section is absent.
        Assert.Contains("Somente consulta", GUI.Drawn);
        Assert.DoesNotContain("PERSONAGEM", GUI.Drawn);
    }

    [Fact]
    public void J6_3_HelpLinesAndStartScreenVersion()
    {
        using (var w = new Started())
        {
            Localization.instance.SetLanguage("Portuguese");
            Press("Ajuda");
            Assert.Contains(GUI.Drawn, t => t.StartsWith("Clique direito: ordem manual.\nShift + clique direito: atribuir tarefa."));
            Press("Ajuda");
            Assert.DoesNotContain(GUI.Drawn, t => t.StartsWith("Clique direito: ordem manual."));
            // The version label appears only on the start screen, never in game.
            Assert.DoesNotContain("Rentevex 0.53.25", GUI.Drawn);
        }
        // Outside the Started block the plugin is loaded by hand on a start screen, so the test
        // destroys it and resets the engine itself.
        var plugin = Rentevex.Example.World.LoadPlugin();
        new GameObject("_Start").AddComponent<FejdStartup>();
        Engine.Run(5);
        Assert.Contains("Rentevex 0.53.25", GUI.Drawn);
        Object.Destroy(plugin.gameObject);
        Engine.Step();
        Engine.Reset();
    }

    [Fact]
    public void J6_4_MapPinsCameraMarkerAndDeathPinRemovedForGood()
    {
        using var w = new Started();
        var npc = Recruit(w.Player);
        // Squad map records are stored in the player's custom data under a key that includes the
        // world UID.
        string name = npc.Body.m_name, key = "vs_squad_map_" + ZNet.instance.GetWorldUID();
        var map = Minimap.instance;
        Engine.Run(60);
        Assert.Contains(map.m_pins, p => p.m_type == Minimap.PinType.Icon3 && p.m_name == name);
        Assert.Contains(map.m_pins, p => p.m_type == Minimap.PinType.Icon3 && p.m_name == "Survivor");
        Assert.True(GameObject.Find("VS_CameraDirection").activeInHierarchy);
        var hit = new HitData();
        hit.m_damage.m_blunt = 100000f;
        npc.Body.Damage(hit);
        Engine.Run(60);
        // A fatal hit of 100000 leaves exactly one death pin, named after the recruit, and a
        // record under the map key.
        var death = Assert.Single(map.m_pins, p => p.m_type == Minimap.PinType.Death);
        Assert.Equal(name, death.m_name);
        Assert.Contains(name, w.Player.m_customData[key]);

        Press("Mapa");
        Assert.True(Minimap.IsOpen());
        // Metres per screen pixel on the full map; the death position's offset from the map centre
        // divided by this gives the pin's pixel offset from screen centre.
        float metres = map.m_textureSize * map.m_pixelSize * map.m_largeZoom / Screen.height;
        Input.SetMousePosition(new Vector3(Screen.width / 2f + (death.m_pos.x - map.m_mapCenter.x) / metres, Screen.height / 2f + (death.m_pos.z - map.m_mapCenter.z) / metres));
        // Alt + right-click on the pin removes it; the records show it as removed instead of
        // simply dropping it, so it cannot come back.
        Input.SetKey(KeyCode.LeftAlt, true); Input.SetKey(KeyCode.Mouse1, true); Engine.Step();
        Input.SetKey(KeyCode.Mouse1, false); Input.SetKey(KeyCode.LeftAlt, false); Engine.Run(60);
        Assert.DoesNotContain(map.m_pins, p => p.m_type == Minimap.PinType.Death);
        var records = JsonUtility.FromJson<MapRecords>(w.Player.m_customData[key]);
        Assert.Empty(records.Deaths);
        Assert.Single(records.RemovedDeaths);
    }

    [Fact]
    public void J6_5_OrderNoticeBubbleAndColdNotice()
    {
        using var w = new Started();
        var npc = Recruit(w.Player);
        Click(KeyCode.Mouse0, npc.Body.GetCenterPoint());
        // A long right-click on the survivor while the recruit is selected opens the order menu,
        // and healing with no wounds gives a notice rather than an action.
        Click(KeyCode.Mouse1, w.Player.GetCenterPoint(), 25);
        Press("Curar");
        Assert.Contains(npc.Body.m_name + "\nNão há ferimentos que precisem de bandagem.", GUI.Drawn);
        Assert.NotEqual(npc.Body.m_name + " está com frio", MessageHud.instance.m_lastMessage);
        // Moves the clock to 60% of a day length, which should make the recruit cold.
        ZNet.instance.SetNetTime(EnvMan.instance.m_dayLengthSec * .6);
        Engine.Run(100);
        // Notices are checked on a real-time throttle; the tactical pause lets real time pass with the world still.
        Key(KeyCode.Space);
        // Steps 5 s at a time, for up to 2000 steps, until the notice appears.
        for (int i = 0; i < 2000 && MessageHud.instance.m_lastMessage != npc.Body.m_name + " está com frio"; i++) Engine.Step(5f);
        Assert.Equal(npc.Body.m_name + " está com frio", MessageHud.instance.m_lastMessage);
    }

    [Fact]
    public void J6_6_CtrlRightClickAsksAndDestroysStack()
    {
        using var w = new Started();
        var npc = Recruit(w.Player);
        var inventory = npc.Body.GetInventory();
        inventory.AddItem(ZNetScene.instance.GetPrefab("Wood"), 7);
        var wood = inventory.GetAllItems().Single(i => i.m_shared.m_name == "$item_wood");
        Click(KeyCode.Mouse0, npc.Body.GetCenterPoint());
        Key(KeyCode.Tab);
        void CtrlRightClick()
        {
            Input.SetKey(KeyCode.LeftControl, true);
            // Holding Control during the right-click asks for confirmation before the stack is
            // destroyed.
            InventoryGui.instance.m_playerGrid.RightClick(wood.m_gridPos);
            Input.SetKey(KeyCode.LeftControl, false);
            Engine.Run(2);
        }
        CtrlRightClick();
        Assert.Contains("Destruir item", GUI.Drawn);
        Press("No");
        Assert.DoesNotContain("Destruir item", GUI.Drawn);
        // Answering No keeps all 7 wood; Yes then removes the whole stack, not one item.
        Assert.Equal(7, inventory.CountItems("$item_wood"));
        CtrlRightClick();
        Press("Yes");
        Assert.Equal(0, inventory.CountItems("$item_wood"));
    }

    [Fact]
    public void J6_7_ModTextsFollowGameLanguage()
    {
        using var w = new Started();
        // Two frames after a language change, the mod's buttons are drawn in the new language.
        Localization.instance.SetLanguage("English");
        Engine.Run(2);
        Assert.Contains("Help", GUI.Drawn);
        Assert.Contains("Inv.", GUI.Drawn);
        Assert.DoesNotContain("Ajuda", GUI.Drawn);
        Localization.instance.SetLanguage("Portuguese");
        Engine.Run(2);
        Assert.Contains("Ajuda", GUI.Drawn);
        Assert.Contains("Itens", GUI.Drawn);
        Assert.DoesNotContain("Help", GUI.Drawn);
    }
}
