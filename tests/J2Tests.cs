/*
 * Runs the squad's health and care features end to end in Portuguese: opening a body's context
 * menu by holding the right mouse button, bandaging, carrying, bed rest, feeding, executing,
 * looting, following, saving part health and the give-up prompt. Every test builds a world through
 * Start, then spawns humans with Human or Recruit, wounds them with Hit or Down, and drives the
 * menus with simulated mouse and key input. Assertions read the text GUI.Drawn collected, the body
 * state and the saved ZDO values. Helpers step the engine after each input so the next frame sees
 * it.
 */
using System;
using System.Linq;
using UnityEngine;
using ValheimSquad;
using Xunit;
using Object = UnityEngine.Object;

namespace Rentevex.Tests;

public class J2Tests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test runs in Portuguese and Dispose puts
    /// English back even when the test fails.
    /// </summary>
    public J2Tests() => Localization.instance.SetLanguage("Portuguese");
    public void Dispose() => Localization.instance.SetLanguage("English");

    /// <summary>
    /// The mouse is set before Home is tapped, and the world gets 20 frames before the test starts.
    /// </summary>
    static Started Start()
    {
        var w = new Started();
        Input.SetMousePosition(new Vector3(960, 540));
        Tap(KeyCode.Home);
        Engine.Run(20);
        return w;
    }

    /// <summary>
    /// The human spawns at the player's position plus the offset. Callers use offsets of 2 to 6
    /// units so the body is close enough to aim at.
    /// </summary>
    static BodyHealth Human(Started w, Vector3 offset, bool hostile = false)
    {
        var agent = Object.Instantiate(Plugin.HumanPrefab, w.Player.transform.position + offset, Quaternion.identity).GetComponent<SquadAgent>();
        agent.Initialize(hostile, 0, -1, -1, 0);
        Engine.Run(5);
        return BodyHealth.Of(agent.Body);
    }

    /// <summary>
    /// The recruit's agreement flag is set and the player is given exactly RecruitmentCost coins
    /// before RecruitBy is called. The agent is moved to one unit right of the player for the call,
    /// then put back at its spawn offset, which later aiming and distance checks use. The returned
    /// message must be the success text, or the test stops here.
    /// </summary>
    static BodyHealth Recruit(Started w, Vector3 offset)
    {
        var health = Human(w, offset);
        var agent = health.GetComponent<SquadAgent>();
        agent.GetComponent<ZNetView>().GetZDO().Set("vs_recruit_agreed", true);
        w.Player.GetInventory().AddItem(ZNetScene.instance.GetPrefab("Coins"), agent.RecruitmentCost);
        var at = agent.transform.position;
        agent.transform.position = w.Player.transform.position + Vector3.right;
        Assert.Equal("Companheiro recrutado!", agent.RecruitBy(w.Player));
        agent.transform.position = at;
        Engine.Run(5);
        return health;
    }

    /// <summary>
    /// Damage is a share of maximum health: with 100 maximum health, share .2 gives 20. A cut is
    /// slash damage, which the tests use to cause bleeding; otherwise it is blunt. One step follows
    /// so the hit is handled before the next assertion.
    /// </summary>
    static void Hit(Character c, float share, bool cut = false)
    {
        var hit = new HitData();
        if (cut) hit.m_damage.m_slash = c.GetMaxHealth() * share; else hit.m_damage.m_blunt = c.GetMaxHealth() * share;
        c.Damage(hit);
        Engine.Step();
    }

    /// <summary>
    /// Knocks a body down with two hits, 97% and then 5% of maximum health, 102% in all. J2_9 shows
    /// a body can be Down without being Fatal.
    /// </summary>
    static void Down(Character c) { Hit(c, .97f); Hit(c, .05f); }

    static void Give(Humanoid c, string prefab, int amount = 1) => c.GetInventory().AddItem(ZNetScene.instance.GetPrefab(prefab), amount);

    /// <summary>
    /// Aims 0.9 units above the component's position rather than at its feet.
    /// </summary>
    static void Point(Component c) => Point(c.transform.position + Vector3.up * .9f);

    static void Point(Vector3 p) { Input.SetMousePosition(Camera.main.WorldToScreenPoint(p)); Engine.Step(); }

    /// <summary>
    /// Holds the right button for 25 Run calls. A one-step Tap is not enough to open the menu, as
    /// J2_1 checks.
    /// </summary>
    static void HoldRight(Component c)
    {
        Point(c);
        Input.SetKey(KeyCode.Mouse1, true);
        Engine.Run(25);
        Input.SetKey(KeyCode.Mouse1, false);
        Engine.Step();
    }

    static void Tap(KeyCode key) { Input.SetKey(key, true); Engine.Step(); Input.SetKey(key, false); Engine.Step(); }

    static void Press(string text, int frames = 2) { GUI.Press(text); Engine.Run(frames); }

    static bool Shown(string text) => GUI.Drawn.Any(d => d.Contains(text));

    /// <summary>
    /// Steps until done returns true or the frame cap runs out, and never fails by itself. The
    /// assertion that follows is what catches a timeout.
    /// </summary>
    static void Until(Func<bool> done, int frames = 1500) { for (int i = 0; i < frames && !done(); i++) Engine.Step(); }

    [Fact]
    public void J2_1_HoldingRightOnWoundedRecruitOpensMenuAndEscapeClosesIt()
    {
        using var w = Start();
        var r = Recruit(w, new Vector3(3, 0, 0));
        // A slash hit makes the recruit bleed, which the menu title reports after the name.
        Hit(r.Body, .2f, cut: true);
        Point(r);
        // A single-step right click must not open the menu; only the held press does.
        Tap(KeyCode.Mouse1);
        Assert.False(Shown(r.Body.m_name + " — "));
        HoldRight(r);
        Assert.Contains(r.Body.m_name + " — Sangrando", GUI.Drawn);
        Assert.Contains("Curar", GUI.Drawn);
        // Execution is offered only on a downed hostile, as J2_6 shows, never on a standing
        // recruit.
        Assert.DoesNotContain("Finalizar", GUI.Drawn);
        Tap(KeyCode.Escape);
        Assert.False(Shown(r.Body.m_name + " — "));
    }

    [Fact]
    public void J2_2_CurarBandagesTheWorstBleedingPart()
    {
        using var w = Start();
        var r = Recruit(w, new Vector3(5, 0, 0));
        // The first hit is a cut, so the recruit is bleeding when the second, blunt hit knocks it
        // down.
        Hit(r.Body, .97f, cut: true);
        Hit(r.Body, .05f);
        HoldRight(r);
        // Without a bandage in the healer's inventory, Curar only shows the refusal.
        Press("Curar");
        Assert.True(Shown("O personagem que vai curar precisa de uma bandagem."));
        Give(w.Player, "VS_Bandage");
        HoldRight(r);
        Press("Curar");
        Until(() => Shown("Um membro foi enfaixado."));
        // The message comes prefixed with the name of the character who bandaged.
        Assert.True(Shown("Survivor\nUm membro foi enfaixado."));
        // The bandage is counted by its literal display name, which J2_12 confirms has no
        // localization token.
        Assert.Equal(0, w.Player.GetInventory().CountItems("Bandagem"));
        Assert.Equal(0f, r.State.Bleed);
        // Index 1 is the same part the cut damages in J2_9; a positive value means that part is
        // bandaged.
        Assert.True(r.State.Bandaged[1] > 0f);
    }

    [Fact]
    public void J2_3_CarregarHoldsADownedHumanAndSoltarDropsIt()
    {
        using var w = Start();
        var r = Recruit(w, new Vector3(4, 0, 0));
        HoldRight(r);
        // Carrying is offered only once the body is down, so the menu is closed before Down.
        Assert.DoesNotContain("Carregar", GUI.Drawn);
        Tap(KeyCode.Escape);
        Down(r.Body);
        HoldRight(r);
        Press("Carregar");
        Until(() => r.Carrier);
        Assert.Equal(BodyHealth.Of(w.Player), r.Carrier);
        Engine.Step();
        Assert.True(Shown("Personagem carregado. Use Soltar no menu do carregador."));
        // Release is chosen from the carrier's own menu, here the player's, not from the carried
        // body's.
        HoldRight(w.Player);
        Press("Soltar");
        Assert.Null(r.Carrier);
        Assert.True(Shown("Transporte encerrado."));
    }

    [Fact]
    public void J2_4_BedMenuLaysDownPlacesCarriedAndGetsUp()
    {
        using var w = Start();
        var r = Recruit(w, new Vector3(-3, 0, 0));
        var bed = Object.Instantiate(ZNetScene.instance.GetPrefab("bed"), w.Player.transform.position + new Vector3(0, 0, 4), Quaternion.identity).GetComponent<Bed>();
        // Opens the bed menu with a right-click tap at a fixed offset from the bed's origin.
        void BedMenu() { Point(bed.transform.position + new Vector3(.45f, .1f, -.8f)); Tap(KeyCode.Mouse1); }
        Point(r);
        // A left click selects the recruit, so the following bed command applies to it.
        Tap(KeyCode.Mouse0);
        BedMenu();
        Assert.Contains("Cama — repouso", GUI.Drawn);
        Press("Deitar");
        Until(() => r.RestBed);
        Assert.Equal(bed, r.RestBed);
        Engine.Step();
        Assert.True(Shown("Descansando na cama."));
        Point(w.Player);
        // Selecting the player and trying the same bed must fail while the recruit still occupies
        // it.
        Tap(KeyCode.Mouse0);
        BedMenu();
        Press("Deitar");
        Assert.True(Shown("A cama já está ocupada."));
        BedMenu();
        Press("Levantar");
        Assert.Null(r.RestBed);
        Assert.True(Shown("Vou me levantar."));
        var patient = Human(w, new Vector3(1, 0, 0));
        Down(patient.Body);
        // The player picks up the downed patient directly through BodyHealth, skipping the menu,
        // before placing the patient on the bed.
        Assert.True(BodyHealth.Of(w.Player).Carry(patient));
        BedMenu();
        Press("Colocar personagem carregado");
        Until(() => patient.RestBed);
        Assert.Equal(bed, patient.RestBed);
        Engine.Step();
        Assert.True(Shown("Paciente colocado na cama."));
    }

    [Fact]
    public void J2_5_AlimentarFeedsFromTheFeedersFood()
    {
        using var w = Start();
        var r = Recruit(w, new Vector3(3, 0, 0));
        var hunger = HumanHunger.Of(r.Body);
        // Lowers hunger so feeding has an effect that can be measured.
        hunger.Add(-100);
        HoldRight(r);
        Press("Alimentar");
        Until(() => Shown("Sem comida no inventário de quem alimenta."), 300);
        Assert.True(Shown("Sem comida no inventário de quem alimenta."));
        Give(w.Player, "CookedMeat");
        float before = hunger.Value;
        HoldRight(r);
        Press("Alimentar");
        Until(() => Shown("Personagem alimentado."));
        Assert.True(Shown("Personagem alimentado."));
        // Cooked meat is counted by its localization token, while the bandage in J2_2 is counted
        // by its plain name.
        Assert.Equal(0, w.Player.GetInventory().CountItems("$item_cookedmeat"));
        Assert.True(hunger.Value > before);
    }

    [Fact]
    public void J2_6_FinalizarExecutesADownedHostileAfterItsGrave()
    {
        using var w = Start();
        var foe = Human(w, new Vector3(4, 0, 0), hostile: true);
        Give(foe.Body, "Wood", 5);
        // The ZDO is kept before the execution because the foe's object is destroyed afterwards.
        var zdo = foe.GetComponent<ZNetView>().GetZDO();
        Down(foe.Body);
        HoldRight(foe);
        Press("Finalizar");
        Until(() => Shown("Personagem executado."));
        Assert.True(Shown("Personagem executado."));
        Engine.Run(5);
        // Unity's overloaded bool conversion makes a destroyed object false.
        Assert.False(foe);
        // The grave's id is stored on the executed foe's ZDO, and it must still resolve to a live
        // ZDO.
        Assert.NotNull(ZDOMan.instance.GetZDO(zdo.GetZDOID("vs_grave_id")));
    }

    [Fact]
    public void J2_7_InventarioOpensADownedBodysInventory()
    {
        using var w = Start();
        var r = Recruit(w, new Vector3(3, 0, 0));
        HoldRight(r);
        Assert.DoesNotContain("Inventário", GUI.Drawn);
        Tap(KeyCode.Escape);
        Down(r.Body);
        HoldRight(r);
        Press("Inventário");
        Until(() => NativeLoot.Active);
        Assert.Equal(r, NativeLoot.Victim);
        Assert.Equal(r.Body.GetInventory(), InventoryGui.instance.m_currentContainer.GetInventory());
        Assert.True(InventoryGui.IsVisible());
    }

    [Fact]
    public void J2_8_SeguirFollowsAndAtacarOnARecruitIsRefused()
    {
        using var w = Start();
        var r = Recruit(w, new Vector3(3, 0, 0));
        HoldRight(r);
        Press("Atacar");
        Assert.True(Shown("Não é possível atacar seu próprio esquadrão."));
        var leader = Human(w, new Vector3(-3, 0, 0));
        HoldRight(leader);
        Press("Seguir");
        // After Seguir the leader is moved 12 units away. The player must close to within 4 units
        // in 500 Run calls.
        leader.transform.position += new Vector3(-12, 0, 0);
        Engine.Run(500);
        Assert.True(Vector3.Distance(w.Player.transform.position, leader.transform.position) < 4f);
    }

    [Fact]
    public void J2_9_DamageGoesToBodyPartsAndIsSavedAndReadBack()
    {
        using var w = Start();
        var h = Human(w, new Vector3(3, 0, 0));
        // A 30% cut starts bleeding and lowers part 1 below its full value of 100.
        Hit(h.Body, .3f, cut: true);
        Assert.True(h.State.Bleed > 0f);
        Assert.True(h.State.Parts[1] < 100f);
        // A further 67% and 50%, 147% in all, leaves the body Down but not yet Fatal.
        Hit(h.Body, .67f);
        Hit(h.Body, .5f);
        Assert.True(h.State.Down);
        Assert.False(h.State.Fatal);
        var zdo = h.GetComponent<ZNetView>().GetZDO();
        // State is saved as JSON under a versioned key. Part 1 must match the live value to two
        // decimal places.
        var saved = JsonUtility.FromJson<HealthState>(zdo.GetString("vs_body_health_v1"));
        Assert.Equal(h.State.Parts[1], saved.Parts[1], 2);
        Object.Destroy(h.gameObject);
        Engine.Step();
        // The object is destroyed and rebuilt from the same ZDO, so the new BodyHealth can only
        // get its state from the saved data.
        var back = BodyHealth.Of(ZNetScene.instance.CreateObject(zdo).GetComponent<Humanoid>());
        Engine.Step();
        Assert.True(back.State.Down);
        Assert.Equal(saved.Parts[1], back.State.Parts[1], 1);
        // Full-health hits are repeated, at most four, until the body turns Fatal.
        for (int i = 0; i < 4 && !back.State.Fatal; i++) Hit(back.Body, 1f);
        Assert.True(back.State.Fatal);
    }

    [Fact]
    public void J2_10_BleedingRecruitTreatsItselfAndDownedFoePlaysDead()
    {
        using var w = Start();
        var r = Recruit(w, new Vector3(2, 0, 0));
        Hit(r.Body, .1f, cut: true);
        // A lightly cut recruit bandages itself without any order within 600 frames, and still has
        // bandages left afterwards.
        Until(() => Shown("Um membro foi enfaixado."), 600);
        Assert.True(r.State.Bandaged[1] > 0f);
        Assert.True(r.Body.GetInventory().CountItems("Bandagem") > 0);
        var foe = Human(w, new Vector3(6, 0, 0), hostile: true);
        Down(foe.Body);
        // A downed hostile stops being Down on its own and then plays dead instead of getting up
        // to fight.
        Until(() => !foe.State.Down, 1500);
        Engine.Run(5);
        Assert.True(foe.PlayingDead);
        Assert.Equal("Fingindo de morto", foe.Status);
    }

    [Fact]
    public void J2_11_GiveUpPromptWhenEveryoneIsDown()
    {
        using var w = Start();
        var r = Recruit(w, new Vector3(3, 0, 0));
        // A downed player alone is not enough; the prompt appears only once every squad member is
        // down.
        Down(w.Player);
        Engine.Step();
        Assert.DoesNotContain("Todos os membros estão incapacitados", GUI.Drawn);
        Down(r.Body);
        Engine.Step();
        Assert.Contains("Todos os membros estão incapacitados", GUI.Drawn);
        // Two presses in a row: first the prompt's option, then its confirmation. Together they
        // make the player's health Fatal, and a few frames later the player is dead.
        Press("Aguardar recuperação ou desistir do sobrevivente");
        Press("Confirmar morte do sobrevivente e renascer");
        Assert.True(BodyHealth.Of(w.Player).State.Fatal);
        Engine.Run(5);
        Assert.True(w.Player.IsDead());
    }

    [Fact]
    public void J2_12_BandageAndRecipeAreInObjectDB()
    {
        using var w = Start();
        var bandage = ObjectDB.instance.GetItemPrefab("VS_Bandage");
        Assert.Equal("Bandagem", bandage.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
        Assert.Equal("$item_linenthread", ObjectDB.instance.GetItemPrefab("LinenThread").GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
        // Single throws unless exactly one recipe produces the bandage. Its ingredients are
        // compared in order.
        var recipe = ObjectDB.instance.m_recipes.Single(x => x.m_item && x.m_item.gameObject == bandage);
        Assert.Equal(new[] { "Dandelion", "Raspberry" }, recipe.m_resources.Select(x => x.m_resItem.name));
        // The item prefab must also be registered with ZNetScene, as the same object.
        Assert.Equal(bandage, ZNetScene.instance.GetPrefab("VS_Bandage"));
    }
}
