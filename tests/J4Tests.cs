/*
 * Checks the squad's faction and base management in Portuguese: the factions window, marking and
 * renaming workbench bases, harvest and storage jobs given to recruits, reputation changes from
 * aggression and reset, timed patrol spawning, test-base and faction-base console commands, and
 * the rescue command. Tests start from new Started or from Focused, spawn humans from
 * Plugin.HumanPrefab and click on world positions through ClickAt. Results are checked through
 * GUI.Drawn, MessageHud, console output caught through a StringWriter, and ZDO and global-key
 * values.
 */
using System.Linq;
using UnityEngine;
using Rentevex.Example;
using ValheimSquad;
using Xunit;

namespace Rentevex.Tests;

public class J4Tests : System.IDisposable
{
    public J4Tests() => Localization.instance.SetLanguage("Portuguese");
    public void Dispose() => Localization.instance.SetLanguage("English");
    /// <summary>
    /// Sets the mouse and taps Home like the other suites' Start, but adds no extra settling
    /// frames.
    /// </summary>
    static Started Focused()
    {
        var w = new Started();
        Input.SetMousePosition(new Vector3(960, 540));
        Key(KeyCode.Home);
        return w;
    }
    static void Key(KeyCode key) { Input.SetKey(key, true); Engine.Step(); Input.SetKey(key, false); Engine.Step(); }
    static void Press(string text) { GUI.Press(text); Engine.Run(2); }
    static bool Shown(string text) => GUI.Drawn.Any(t => t.Contains(text));
    static GameObject Place(Player by, string prefab, Vector3 at)
    {
        // Pieces are made with Instantiate and given the player as creator, rather than going
        // through PlacePiece.
        var go = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);
        go.GetComponent<Piece>().SetCreator(by.GetPlayerID(), null);
        return go;
    }
    static SquadAgent Recruit(Started w, Vector3 offset)
    {
        var agent = Object.Instantiate(Plugin.HumanPrefab, w.Player.transform.position + offset, Quaternion.identity).GetComponent<SquadAgent>();
        // One step runs between spawning and Initialize, and 999 coins cover any recruitment cost.
        Engine.Step();
        agent.Initialize(false);
        agent.GetComponent<ZNetView>().GetZDO().Set("vs_recruit_agreed", true);
        w.Player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Coins"), 999);
        Assert.Equal("Companheiro recrutado!", agent.RecruitBy(w.Player));
        Engine.Run(2);
        return agent;
    }
    static ItemDrop Weapon(string name, float damage, float range)
    {
        var item = new GameObject(name).AddComponent<ItemDrop>();
        // Builds an item at runtime, so no prefab is needed. The name becomes a token, "AxeStone"
        // giving "$item_axestone". The item's own GameObject serves as its drop prefab, and chop
        // and slash both get the given damage.
        var shared = item.m_itemData.m_shared;
        (shared.m_name, shared.m_itemType, shared.m_attack, item.m_itemData.m_dropPrefab) = ("$item_" + name.ToLowerInvariant(), ItemDrop.ItemData.ItemType.OneHandedWeapon, new Attack { m_attackRange = range }, item.gameObject);
        (shared.m_damages.m_chop, shared.m_damages.m_slash) = (damage, damage);
        return item;
    }
    static GameObject MarkedBench(Started w, Vector3 offset)
    {
        var bench = Place(w.Player, "piece_workbench", w.Player.transform.position + offset);
        Engine.Step();
        // The first Bases opens the panel and the last one closes it after the bench has been
        // clicked.
        Press("Bases"); Press("Marcar bancada"); ClickAt(bench.transform.position); Press("Bases");
        return bench;
    }
    static void ClickAt(Vector3 world, int button = 0)
    {
        Input.SetMousePosition(Camera.main.WorldToScreenPoint(world));
        Engine.Step();
        // KeyCode.Mouse0 plus button picks the key, so button 1 gives the right mouse button.
        Input.SetKey(KeyCode.Mouse0 + button, true); Engine.Step(); Input.SetKey(KeyCode.Mouse0 + button, false); Engine.Run(2);
    }

    [Fact]
    public void J4_1_FactionsWindowListsPointsAndRelationAndCloses()
    {
        using var w = new Started();
        Key(KeyCode.F);
        Assert.Contains("FACÇÕES", GUI.Drawn);
        // Index 0 is skipped. Every other faction that FactionRules reports as active must appear
        // by its display name.
        for (int i = 1; i < HumanFactions.Names.Length; i++)
            if (FactionRules.Active(i)) Assert.Contains(HumanFactions.DisplayName(i), GUI.Drawn);
        Assert.Contains("Neutra", GUI.Drawn); Assert.Contains("Hostil", GUI.Drawn); Assert.Contains("-60", GUI.Drawn);
        Press("Fechar");
        Assert.DoesNotContain("FACÇÕES", GUI.Drawn);
        // Two F taps open and close the window again.
        Key(KeyCode.F); Key(KeyCode.F);
        Assert.DoesNotContain("FACÇÕES", GUI.Drawn);
    }

    [Fact]
    public void J4_2_WorkbenchIsMarkedRenamedAndDeletedAsBase()
    {
        using var w = Focused();
        var bench = Place(w.Player, "piece_workbench", w.Player.transform.position + new Vector3(3, .5f, 3));
        var chest = Place(w.Player, "piece_chest_wood", w.Player.transform.position + new Vector3(-3, .5f, 3));
        Engine.Run(5);
        Press("Bases"); Press("Marcar bancada");
        // Clicking a chest while marking is refused with a prompt to click a workbench.
        ClickAt(chest.transform.position);
        Assert.Contains("Clique em uma bancada no mundo.", GUI.Drawn);
        ClickAt(bench.transform.position);
        // A new base is named from its ZDO id.
        string id = "Base " + bench.GetComponent<ZNetView>().GetZDO().m_uid.ID;
        Assert.Contains(id, GUI.Drawn);
        Press("Renomear"); GUI.Type("Serraria"); Engine.Run(2); Press("Salvar");
        Assert.Contains("Serraria", GUI.Drawn);
        // Gets the private BasesBounds rectangle through reflection to find the delete button, 12
        // pixels from the right edge and 48 below the top. The y value is flipped because GUI
        // rectangles count from the top of the screen and mouse positions from the bottom.
        var area = (Rect)typeof(Plugin).GetMethod("BasesBounds", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(World.Plugin, null);
        Input.SetMousePosition(new Vector3(area.xMax - 12, Screen.height - (area.y + 48)));
        Engine.Step(); Input.SetKey(KeyCode.Mouse0, true); Engine.Step(); Input.SetKey(KeyCode.Mouse0, false); Engine.Run(2);
        Assert.Contains("Marcar bancada", GUI.Drawn);
        Assert.DoesNotContain("Serraria", GUI.Drawn);
    }

    [Fact]
    public void J4_3_ShiftRightClickOnTreeInBaseAddsHarvestJobThatRunsAndIsSaved()
    {
        using var w = Focused();
        var agent = Recruit(w, new Vector3(2, 0, 0));
        var tree = new GameObject("Beech1");
        tree.transform.position = w.Player.transform.position + new Vector3(-4, 0, -3);
        tree.AddComponent<ZNetView>();
        // A tree built by hand: a ZNetView, a 0.6 × 6 × 0.6 collider that clicks can hit, and a
        // TreeBase.
        tree.AddComponent<BoxCollider>().size = new Vector3(.6f, 6, .6f);
        var trunk = tree.AddComponent<TreeBase>();
        agent.Body.GetInventory().AddItem(Weapon("AxeStone", 20, 2.5f).gameObject, 1);
        // Clicking the recruit selects it, so the shift right-click that follows gives the job to
        // it.
        ClickAt(agent.Body.GetCenterPoint());
        Input.SetKey(KeyCode.LeftShift, true); ClickAt(tree.transform.position + Vector3.up, 1); Input.SetKey(KeyCode.LeftShift, false);
        // A harvest job is refused while the tree is outside every marked base.
        Assert.True(Shown("Adicione esta tarefa dentro da área de uma base."));
        MarkedBench(w, new Vector3(3, .5f, -4));
        Place(w.Player, "piece_chest_wood", w.Player.transform.position + new Vector3(5, .5f, -4));
        Input.SetKey(KeyCode.LeftShift, true); ClickAt(tree.transform.position + Vector3.up, 1); Input.SetKey(KeyCode.LeftShift, false);
        Assert.Contains(GUI.Drawn, t => t.StartsWith("Coletar "));
        // X starts the queued jobs. After 500 frames the tree must be gone.
        Key(KeyCode.X);
        Engine.Run(500);
        Assert.False(tree);
        var zdo = agent.GetComponent<ZNetView>().GetZDO();
        // Jobs are stored as JSON on the agent's ZDO, and the wood resource must be part of it.
        Assert.Contains("\"Resource\":\"$item_wood\"", zdo.GetString("vs_jobs_v1"));
        Object.Destroy(agent.gameObject);
        Engine.Run(5);
        // After the agent is destroyed, FindInstance on its ZDO returns a new instance, which must
        // show the harvest job loaded from the saved data.
        var reloaded = ZNetScene.instance.FindInstance(zdo).GetComponent<SquadAgent>();
        Assert.NotSame(agent, reloaded);
        ClickAt(reloaded.Body.GetCenterPoint());
        Assert.Contains(GUI.Drawn, t => t.StartsWith("Coletar "));
    }

    [Fact]
    public void J4_4_StoreMovesCarriedWoodIntoBenchChestThatHoldsWood()
    {
        using var w = Focused();
        var agent = Recruit(w, new Vector3(2, 0, -2));
        Place(w.Player, "piece_workbench", w.Player.transform.position + new Vector3(3, .5f, -4));
        var chest = Place(w.Player, "piece_chest_wood", w.Player.transform.position + new Vector3(5, .5f, -4)).GetComponent<Container>().GetInventory();
        var wood = ObjectDB.instance.GetItemPrefab("Wood");
        chest.AddItem(wood, 5);
        agent.Body.GetInventory().AddItem(wood, 20);
        // A click on empty ground leaves no character selected, so storing is refused with a
        // message.
        ClickAt(w.Player.transform.position + new Vector3(-6, 0, -6));
        Press("Armaz.");
        Assert.Equal("Selecione um personagem para armazenar materiais.", MessageHud.instance.m_lastMessage);
        ClickAt(agent.Body.GetCenterPoint());
        Press("Armaz.");
        Assert.StartsWith("Materiais guardados: 20 unidades", MessageHud.instance.m_lastMessage);
        // All 20 carried wood go to the chest that already held 5 wood, leaving 25.
        Assert.Equal(25, chest.CountItems("$item_wood"));
    }

    [Fact]
    public void J4_5_AttackingNeutralFactionMemberLowersItsReputation()
    {
        using var w = Focused();
        var npc = Object.Instantiate(Plugin.HumanPrefab, w.Player.transform.position + new Vector3(3, 0, -2), Quaternion.identity).GetComponent<SquadAgent>();
        Engine.Step();
        // Faction 1 is neutral; the Atacar option shows the aggression cost of −10.
        npc.Initialize(false, 1);
        var sword = w.Player.GetInventory().AddItem(Weapon("SwordIron", 5, 2.5f).gameObject, 1);
        w.Player.EquipItem(sword, false);
        // Clicking the player selects it, so the right click on the NPC opens the menu for an
        // attack by the player.
        ClickAt(w.Player.GetCenterPoint());
        ClickAt(npc.Body.GetCenterPoint(), 1);
        Press("Atacar (agressão: −10)");
        Engine.Run(200);
        Assert.True(Shown("Reputação -10 • Os Andarilhos"));
        Assert.Equal(-10, HumanFactions.Reputation(1));
        // Reputation is kept as a global key of the form vs_human_rep_{faction}_{value}.
        Assert.Contains("vs_human_rep_1_-10", ZoneSystem.instance.GetGlobalKeys());
    }

    [Fact]
    public void J4_6_ReputationResetCommandRestoresStartingValues()
    {
        using var w = new Started();
        // Faction 1 goes to -40 and faction 4 from -60 to -35. The reset brings them back to 0 and
        // -60.
        HumanFactions.Change(1, -40);
        HumanFactions.Change(4, 25);
        Assert.Contains("Reputações restauradas aos valores iniciais: facções neutras 0;", Started.Type("squad_reputacao_reset"));
        Assert.Equal((0, -60), (HumanFactions.Reputation(1), HumanFactions.Reputation(4)));
        Assert.Contains("vs_human_rep_4_-60", ZoneSystem.instance.GetGlobalKeys());
    }

    [Fact]
    public void J4_7_PatrolsAppearEveryEncounterIntervalWithinTheCellBudget()
    {
        using var w = new Started();
        (World.Plugin.EncounterInterval.Value, World.Plugin.EncounterRespawnDelay.Value) = (30f, 60f);
        // Raises the listed factions by 60.
        foreach (int id in new[] { 4, 9, 10, 11, 12 }) HumanFactions.Change(id, 60);
        string cell = "vs_group_cell_" + ZNet.instance.GetWorldUID() + "_0_0";
        // Fills the player's cell, "_0_0", with two encounter records. Each names a fresh ZDO 5000
        // units away as a live member, so the cell counts as occupied.
        var living = new[] { cell, cell + "_patrol2" }.Select(key =>
        {
            var zdo = ZDOMan.instance.CreateNewZDO(new Vector3(5000, 0, 5000), 0);
            w.Player.m_customData[key] = JsonUtility.ToJson(new EncounterRecord { Members = new[] { zdo.m_uid.ToString() } });
            return zdo;
        }).ToList();
        var log = new System.IO.StringWriter();
        var previous = System.Console.Out;
        // Patrol creation is only visible on the console, so output is caught. The finally block
        // puts the real console back even when an assertion fails.
        System.Console.SetOut(log);
        try
        {
            while (Time.time < 125) Engine.Step(.5f);
            // Up to 125 seconds, living members must stop any new patrol.
            Assert.DoesNotContain("Patrulha criada", log.ToString());
            // Setting the members' health to 0 frees the cell. A patrol then has to appear within
            // 600 seconds.
            living.ForEach(z => z.Set("health", 0f));
            while (Time.time < 600 && !log.ToString().Contains("Patrulha criada")) Engine.Step(.5f);
        }
        finally { System.Console.SetOut(previous); }
        Assert.Contains("Patrulha criada", log.ToString());
        Vector3 at = w.Player.transform.position; at.y = 0;
        // Every agent must stand 26 to 52 units from the player, measured horizontally only.
        Assert.All(SquadAgent.All, a => Assert.InRange(Vector3.Distance(Vector3.Scale(a.transform.position, new Vector3(1, 0, 1)), at), 26f, 52f));
    }

    [Fact]
    public void J4_8_SpawnCommandMakesHostileHumansAndRefusesElevenOrMore()
    {
        using var w = new Started();
        Assert.Contains("2 NPC(s) hostis criado(s).", Started.Type("squad_spawn inimigo 2"));
        Assert.Equal(2, SquadAgent.All.Count(a => a && a.Hostile));
        Assert.Contains("Escolha uma quantidade entre 1 e 10.", Started.Type("squad_spawn inimigo 11"));
        // A count of 11 is refused and spawns nothing, so the total stays at 2.
        Assert.Equal(2, SquadAgent.All.Count(a => a));
    }

    [Fact]
    public void J4_9_RestoredBaseCommandListsPlacesAndRemovesAModel()
    {
        using var w = new Started();
        Assert.Contains("forte: Forte • 14 peças", Started.Type("squad_base listar"));
        // Removal searches 60 m around the camera, and nothing has been built yet.
        Assert.Contains("Nenhuma base de teste carregada a até 60 m da câmera.", Started.Type("squad_base remover"));
        // Pan moves the camera before building so the model is laid out away from the starting
        // point.
        Pan();
        Assert.Contains("Montando Forte (14 peças).", Started.Type("squad_base forte"));
        Engine.Run(100);
        Assert.Equal(14, Piece.s_allPieces.Count);
        Assert.Contains("Retiradas 14 peças da base de teste.", Started.Type("squad_base remover"));
        Assert.Empty(Piece.s_allPieces);
    }

    [Fact]
    public void J4_10_FactionBaseCommandStartsPopulatesCountsAndRemovesATestBase()
    {
        using var w = new Started();
        Input.SetMousePosition(new Vector3(960, 540));
        // Faction 3 is not in the allowed list, so the usage text comes back.
        Assert.Contains("Uso: squad_base_faccao forte|torre|salao [1,2,4,5,7,9,10]", Started.Type("squad_base_faccao forte 3"));
        Pan();
        Assert.Contains("Base ocupável criada: forte • Jurados de Odin", Started.Type("squad_base_faccao forte 2"));
        // Residents are not created at once; they appear over the 400 frames that follow, all from
        // faction 2.
        Assert.Empty(SquadAgent.All);
        Engine.Run(400);
        Assert.NotEmpty(SquadAgent.All);
        Assert.All(SquadAgent.All, a => Assert.Equal(2, a.FactionId));
        Assert.Contains("1 base(s) construídas: 0 naturais, 1 de teste.", Started.Type("squad_base_faccao listar"));
        Assert.Contains("Base ocupada de teste removida", Started.Type("squad_base_faccao remover"));
        Engine.Step();
        Assert.Empty(SquadAgent.All);
        Assert.Empty(Piece.s_allPieces);
        Assert.Contains("0 base(s) construídas", Started.Type("squad_base_faccao listar"));
    }

    [Fact]
    public void J4_10_NaturalBaseIsBuiltAndPopulatedAtTheNearestReservedSite()
    {
        var log = new System.IO.StringWriter();
        var previous = System.Console.Out;
        // Output is caught before the world is constructed, so messages logged at startup are
        // included.
        System.Console.SetOut(log);
        try
        {
            using var w = new Started(naturalBases: true);
            Assert.DoesNotContain("torre Dvergr ausente", log.ToString());
            while (Time.time < 60 && !log.ToString().Contains("Distribuição nativa concluída")) Engine.Step();
            Assert.Contains("Reservado: ", Started.Type("squad_base_faccao listar"));
            var site = NativeBaseLocations.Pending(ZoneSystem.instance).OrderBy(l => l.m_position.magnitude).First().m_position;
            // Moves the player up to 100 units from the nearest pending site toward the world's
            // vertical axis, so the site is near enough to be built.
            w.Player.transform.position = Vector3.MoveTowards(site, new Vector3(0, site.y, 0), 100);
            while (Time.time < 300 && !log.ToString().Contains("Base ocupada:")) Engine.Step();
            Assert.Contains("1 base(s) construídas: 1 naturais, 0 de teste.", Started.Type("squad_base_faccao listar"));
            Assert.NotEmpty(SquadAgent.All);
            // Every agent must be registered as a resident of a faction base.
            Assert.All(SquadAgent.All, a => Assert.True(FactionBases.IsResident(a.GetComponent<ZNetView>().GetZDO())));
        }
        finally { System.Console.SetOut(previous); }
    }

    [Fact]
    public void J4_11_RescueCommandMovesDownedHumansNextToSurvivor()
    {
        using var w = new Started();
        var downed = new[] { new Vector3(20, 0, -15), new Vector3(-18, 0, -20) }.Select(offset =>
        {
            var npc = Object.Instantiate(Plugin.HumanPrefab, w.Player.transform.position + offset, Quaternion.identity).GetComponent<SquadAgent>();
            Engine.Step();
            npc.Initialize(false, 1);
            // Each NPC is downed the same way as Down in J2Tests, with 97% and then 5% of maximum
            // health.
            foreach (float share in new[] { .97f, .05f }) { var hit = new HitData(); hit.m_damage.m_blunt = npc.Body.GetMaxHealth() * share; npc.Body.Damage(hit); Engine.Step(); }
            Assert.True(BodyHealth.Of(npc.Body).State.Down);
            return npc;
        }).ToList();
        Assert.Contains("2 humano(s) incapacitado(s) reposicionado(s).", Started.Type("squad_resgatar_caidos"));
        // Both NPCs start about 25 units away and must end up between 1 and 6 units from the
        // survivor.
        Assert.All(downed, n => Assert.InRange(Vector3.Distance(n.transform.position, w.Player.transform.position), 1f, 6f));
    }

    /// <summary>
    /// Holds W for 50 Run calls to move the camera before building a test base.
    /// </summary>
    private static void Pan()
    {
        Input.SetKey(KeyCode.W, true);
        Engine.Run(50);
        Input.SetKey(KeyCode.W, false);
        Engine.Step();
    }
}
