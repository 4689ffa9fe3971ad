/*
 * Checks the squad build mode end to end in Brazilian Portuguese: opening the hammer catalog with
 * B, counting materials from nearby chests, placing, repairing and demolishing pieces, levelling
 * terrain, mining pits, whole-building tools and crafting at a station. Start builds the world.
 * Highland moves the player to the highest sampled ground and levels it, so large builds have
 * room. Choose adds a piece to the known recipes and picks it from a tool tab, and Click aims and
 * left-clicks on a ground point found by Ground. Results are read from GUI.Drawn, piece counts and
 * inventory totals.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Rentevex.Tests;

public class J3Tests : System.IDisposable
{
    public J3Tests() => Localization.instance.SetLanguage("Portuguese_Brazilian");
    public void Dispose() => Localization.instance.SetLanguage("English");

    static Started Start()
    {
        var w = new Started();
        Input.SetMousePosition(new Vector3(960f, 540f, 0f));
        Key(KeyCode.Home);
        Engine.Run(60);
        return w;
    }

    static Vector3 Highland(Started w)
    {
        var world = WorldGenerator.instance;
        // Samples a 21 by 21 grid at 50-unit spacing from -500 to 500 on both axes and keeps the
        // highest point. Index 0 gives (-500, -500), index 220 gives (0, 0) and index 440 gives
        // (500, 500).
        var spot = Enumerable.Range(0, 441).Select(i => new Vector3((i % 21 - 10) * 50f, 0f, (i / 21 - 10) * 50f))
            .OrderByDescending(p => world.GetHeight(p.x, p.z)).First();
        // The player is lifted to the terrain height at that point. Home and 60 more frames follow
        // before the area is levelled with squad_terreno, and the returned position is where the
        // player ended up.
        w.Player.transform.position = spot + Vector3.up * world.GetHeight(spot.x, spot.z);
        Engine.Run(30);
        Key(KeyCode.Home);
        Engine.Run(60);
        Started.Type("squad_terreno");
        return w.Player.transform.position;
    }

    static void Key(KeyCode key) { Input.SetKey(key, true); Engine.Step(); Input.SetKey(key, false); Engine.Step(); }
    static void Press(string text) { GUI.Press(text); Engine.Run(3); }
    static bool Drawn(string text) => GUI.Drawn.Any(d => d.Contains(text));
    static Vector3 Ground(float x, float z)
    {
        // Casts down from a height of 500 over 1000 units on the terrain layer only. If the ray
        // misses, the default hit point (the zero vector) is returned.
        Physics.Raycast(new Vector3(x, 500f, z), Vector3.down, out RaycastHit hit, 1000f, LayerMask.GetMask("terrain"));
        return hit.point;
    }
    static GameObject Wood => ObjectDB.instance.GetItemPrefab("Wood");
    /// <summary>
    /// Waits 15 frames after moving the mouse so the placement preview can follow it before a
    /// click.
    /// </summary>
    static void Aim(Vector3 at) { Input.SetMousePosition(Camera.main.WorldToScreenPoint(at)); Engine.Run(15); }
    static void Click(Vector3 at) { Aim(at); Key(KeyCode.Mouse0); Engine.Run(3); }

    static GameObject Place(Started w, string prefab, Vector3 at)
    {
        // Identifies the new piece by comparing Piece.s_allPieces before and after placement.
        // Single throws if placement did not add exactly one piece.
        var before = Piece.s_allPieces.ToList();
        w.Player.PlacePiece(ZNetScene.instance.GetPrefab(prefab).GetComponent<Piece>(), at, Quaternion.identity, false, false);
        return Piece.s_allPieces.Except(before).Single().gameObject;
    }

    static Container Chest(Started w, Vector3 at, int wood)
    {
        var chest = Place(w, "piece_chest_wood", at).GetComponent<Container>();
        chest.GetInventory().AddItem(Wood, wood);
        // Saves the chest after filling it, so the wood it holds is stored before build code
        // counts the chest.
        chest.Save();
        return chest;
    }

    static void Choose(Started w, string piece, string tool = "Construir [B]")
    {
        // Adds the piece to the known recipes first, so it can be chosen even if the player never
        // learned it.
        w.Player.m_knownRecipes.Add(piece);
        Press(tool);
        Press(piece);
    }

    /// <summary>
    /// Counts only live pieces whose names start with the prefab name and Unity's "(Clone)" suffix.
    /// </summary>
    static int Count(string prefab) => Piece.s_allPieces.Count(p => p && p.name.StartsWith(prefab + "(Clone)"));

    [Fact]
    public void BOpensTheHammerCatalogAndRefusesWhileTheSurvivorIsDead()
    {
        using var w = Start();
        w.Player.GetInventory().AddItem(Wood, 1);
        w.Player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("LeatherScraps"), 1);
        Key(KeyCode.B);
        Assert.True(Hud.instance.m_buildUi.IsOpen());
        Assert.Contains("$piece_repair", GUI.Drawn);
        Assert.Contains("$piece_woodfloor", GUI.Drawn);
        Assert.Contains("Cela de madeira", GUI.Drawn);
        // A second B closes the catalog that the first opened.
        Key(KeyCode.B);
        Assert.False(Hud.instance.m_buildUi.IsOpen());
        Press("Terreno");
        Assert.Contains("Poço de mineração", GUI.Drawn);
        Press("Cultivo");
        Assert.True(Hud.instance.m_buildUi.IsOpen());
        // The second press on the same tab closes the build UI again before the survivor is
        // killed.
        Press("Cultivo");
        w.Player.SetHealth(0f);
        Engine.Run(5);
        Press("Aguardar recuperação ou desistir do sobrevivente");
        Press("Confirmar morte do sobrevivente e renascer");
        Key(KeyCode.B);
        Assert.False(Hud.instance.m_buildUi.IsOpen());
        // Once the survivor is dead and the death confirmed, B is refused with a message and the
        // catalog stays shut.
        Assert.True(Drawn("Aguarde o sobrevivente renascer para abrir a construção."));
    }

    [Fact]
    public void ChosenPieceCountsMaterialsFromSquadChestsAndStation()
    {
        using var w = Start();
        w.Player.GetInventory().AddItem(Wood, 1);
        Place(w, "piece_workbench", Ground(6f, 0f));
        Chest(w, Ground(6f, 3f), 5);
        Choose(w, "$piece_woodfloor");
        Aim(Ground(3f, 3f));
        Assert.Contains("Fontes: área de $piece_workbench", GUI.Drawn);
        // The floor needs 2 wood. 5 come from the chest and 1 from the squad, 6 in all.
        Assert.Contains("$item_wood 6 / 2  (baús 5 + grupo 1)", GUI.Drawn);
        Assert.Contains("Pronto para construir.", GUI.Drawn);
    }

    [Fact]
    public void LeftClickPlacesTheTurnedPieceAndTakesItsMaterials()
    {
        using var w = Start();
        w.Player.GetInventory().AddItem(Wood, 3);
        Started.Type("squad_spawn neutro 1");
        var npc = Character.GetAllCharacters().Single(c => c != w.Player);
        Choose(w, "$piece_woodfloor");
        Click(npc.transform.position);
        // A click on the NPC is refused because a character blocks the piece.
        Assert.True(Drawn("Um personagem está bloqueando a peça."));
        // One scroll step turns the piece, and the floor is later checked for a 22.5° yaw.
        Input.SetScroll(1f); Engine.Step(); Input.SetScroll(0f);
        Click(Ground(4f, 2f));
        var floor = Piece.s_allPieces.Single(p => p.name == "wood_floor(Clone)");
        Assert.Equal(22.5f, floor.transform.eulerAngles.y, 1);
        // Placement took 2 of the 3 wood, leaving 1, which is too little for the second floor.
        Assert.Equal(1, w.Player.GetInventory().CountItems("$item_wood"));
        Click(Ground(-4f, 2f));
        Assert.True(Drawn("Materiais insuficientes nas fontes próximas."));
        Assert.Equal(1, Count("wood_floor"));
    }

    [Fact]
    public void RepairPieceRestoresADamagedStructureAndRefusesAnIntactOne()
    {
        using var w = Start();
        var floor = Place(w, "wood_floor", Ground(4f, 2f)).GetComponent<WearNTear>();
        // 60 blunt damage drops the floor below full health so there is something to repair.
        floor.Damage(new HitData { m_damage = new HitData.DamageTypes { m_blunt = 60f } });
        Choose(w, "$piece_repair");
        Click(floor.transform.position + Vector3.up * .1f);
        Assert.True(Drawn("Reparado: $piece_woodfloor"));
        // Repair brings the structure back to full health; a second click on it is refused.
        Assert.Equal(1f, floor.GetHealthPercentage());
        Click(floor.transform.position + Vector3.up * .1f);
        Assert.True(Drawn("A estrutura já está em bom estado."));
    }

    [Fact]
    public void DemolishDropsTheMaterialsAndRefusesAChestThatHoldsItems()
    {
        using var w = Start();
        var floor = Place(w, "wood_floor", Ground(4f, 2f));
        var chest = Chest(w, Ground(-4f, 2f), 3);
        Press("Desmontar");
        Click(chest.transform.position + Vector3.up * .3f);
        // A chest holding items cannot be demolished and must still exist afterwards.
        Assert.True(Drawn("Esvazie o baú antes de desmontar."));
        Assert.True(chest);
        Click(floor.transform.position + Vector3.up * .1f);
        Assert.True(Drawn("Desmontado: $piece_woodfloor"));
        Assert.False(floor);
        // The demolished floor drops its wood as item drops, 2 units summed over every stack.
        Assert.Equal(2, Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d => d.m_itemData.m_shared.m_name == "$item_wood").Sum(d => d.m_itemData.m_stack));
    }

    [Fact]
    public void SquadTerrenoLevelsTheFocusSquareAndExplainsItsUsage()
    {
        using var w = Start();
        // Any size other than the default gives the usage text.
        Assert.Contains("Uso: squad_terreno ou squad_terreno 25.", Started.Type("squad_terreno 10"));
        string output = Started.Type("squad_terreno");
        Assert.Contains("Nivelamento de 25 x 25 m confirmado", output);
        float y = Ground(0f, 0f).y;
        // All three points lie within 12.5 units of the centre on both axes, inside the 25 m
        // square, and must match the centre height to one decimal.
        foreach (var at in new[] { Ground(10f, 10f), Ground(-10f, 5f), Ground(6f, -11f) }) Assert.Equal(y, at.y, 1);
    }

    [Fact]
    public void MiningPitToolDigsThePitAndBuildsTheStairs()
    {
        using var w = Start();
        var at = Highland(w);
        w.Player.GetInventory().AddItem(Wood, 20);
        Choose(w, "Poço de mineração", "Terreno");
        Click(w.Player.transform.position);
        // Digging at the player's own position is refused because characters are in the area.
        Assert.True(Drawn("Afaste os personagens da área antes de escavar."));
        Click(Ground(at.x + 8f, at.z - 2f));
        Assert.True(Drawn("Poço escavado e escada construída."));
        Assert.Equal(4, Count("wood_stair"));
        // The pit floor lies more than 3.5 units below the levelled start height, and the stairs
        // used all 20 wood.
        Assert.True(Ground(at.x + 8f, at.z - 2f).y < at.y - 3.5f);
        Assert.Equal(0, w.Player.GetInventory().CountItems("$item_wood"));
    }

    [Fact]
    public void HouseToolBuildsTheWholeHouseOnFlatGroundOnly()
    {
        using var w = Start();
        w.Player.GetInventory().AddItem(Wood, 600);
        w.Player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Stone"), 10);
        var at = Highland(w);
        var raise = ObjectDB.instance.GetItemPrefab("Hoe").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces.Single(p => p.name == "raise");
        // A hoe raise at the house spot makes the ground uneven enough that the first house
        // attempt is refused.
        w.Player.PlacePiece(raise.GetComponent<Piece>(), Ground(at.x + 6f, at.z), Quaternion.identity, false, false);
        Choose(w, "Casa Pequena");
        Click(Ground(at.x + 6f, at.z));
        Assert.True(Drawn("O terreno varia mais de 0,45 m. Nivele a área ou mova a casa."));
        // Levelling with squad_terreno lets the same click succeed.
        Started.Type("squad_terreno");
        Click(Ground(at.x + 6f, at.z));
        Assert.True(Drawn("Casa Pequena concluído."));
        Assert.Equal(1, Count("wood_gate"));
        Assert.Equal(1, Count("fire_pit"));
    }

    [Fact]
    public void TheHallLeavesItsDoubleGateOpen()
    {
        using var w = Start();
        w.Player.GetInventory().AddItem(Wood, 2000);
        var at = Highland(w);
        Choose(w, "Grande Salão");
        Click(Ground(at.x + 6f, at.z));
        Assert.True(Drawn("Grande Salão concluído."));
        var gate = Piece.s_allPieces.Single(p => p && p.name.StartsWith("wood_gate(Clone)")).transform.position;
        // No wood_pole2 may stand at or above the gate's height within half a unit of it
        // horizontally, so the double gate is left open.
        Assert.DoesNotContain(Piece.s_allPieces, p => p && p.name.StartsWith("wood_pole2(Clone)")
            && p.transform.position.y >= gate.y && Vector3.ProjectOnPlane(p.transform.position - gate, Vector3.up).magnitude < .5f);
    }

    [Fact]
    public void PocoNivelarLevelsTheFloorOfANearbyPitOnly()
    {
        using var w = Start();
        var at = Highland(w);
        // Before any pit exists near the camera, the command refuses.
        Assert.Contains("Aproxime a câmera do poço que deseja nivelar (até 25 m).", Started.Type("squad_poco_nivelar"));
        w.Player.GetInventory().AddItem(Wood, 20);
        Choose(w, "Poço de mineração", "Terreno");
        Click(Ground(at.x + 8f, at.z - 2f));
        Assert.Contains("Fundo do poço nivelado. Escada e minérios preservados.", Started.Type("squad_poco_nivelar"));
        // Levelling keeps all four stairs the digging built.
        Assert.Equal(4, Count("wood_stair"));
    }

    [Fact]
    public void CatalogAndStationCraftingCountChestMaterials()
    {
        using var w = Start();
        w.Player.GetInventory().AddItem(Wood, 1);
        // The workbench is placed 1.5 units to the player's right so the bench stays within reach
        // for Interact later.
        var bench = Place(w, "piece_workbench", w.Player.transform.position + Vector3.right * 1.5f).GetComponent<CraftingStation>();
        var chest = Chest(w, Ground(-3f, 3f), 4);
        chest.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Stone"), 2);
        Choose(w, "$piece_woodfloor");
        // The requirement line shows 5 wood available, 1 carried and 4 in the chest, against 2
        // needed.
        Assert.Equal("$item_wood 5/2", Hud.instance.m_requirementItems[0].GetComponent<TMPro.TMP_Text>().text);
        // B closes the build catalog before the bench is used for crafting.
        Key(KeyCode.B);
        bench.Interact(w.Player, false, false);
        Key(KeyCode.Tab);
        InventoryGui.instance.OnCraftPressed();
        Engine.Run(150);
        Assert.Equal(1, w.Player.GetInventory().CountItems("$item_hoe"));
        // The crafted hoe must take its materials from the chest, leaving the chest empty.
        Assert.Equal(0, chest.GetInventory().NrOfItems());
    }
}
