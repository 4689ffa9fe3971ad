/*
 * Drives the game through simulated mouse, keyboard and GUI-label presses to check NPC dialogue,
 * recruitment for coins, prison cells, merchants, portals, altar offerings and ship piloting. Each
 * test starts a world with Start, and the test-class lifetime keeps the language Portuguese while
 * it runs, so every assertion matches Portuguese text. Helpers place an input, then advance frames
 * with Engine.Step or Engine.Run so the game can react before the test reads GUI.Drawn or the game
 * state. RunUntil waits for slow outcomes but never fails by itself; the assertion after it
 * reports a timeout.
 */
using System.Linq;
using UnityEngine;
using ValheimSquad;
using Xunit;
using Rentevex.Example;

namespace Rentevex.Tests;

public class J5Tests : System.IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test and disposes it afterwards, so each test runs in
    /// Portuguese and the language always goes back to English, even when an assertion throws.
    /// </summary>
    public J5Tests() => Localization.instance.SetLanguage("Portuguese");
    public void Dispose() => Localization.instance.SetLanguage("English");

    /// <summary>
    /// Finds the spawned character by taking the set difference of the character lists before and
    /// after the console command; Single throws unless exactly one new character appeared.
    /// </summary>
    static SquadAgent Spawn(string side)
    {
        var before = Character.GetAllCharacters().ToList();
        Started.Type("squad_spawn " + side + " 1");
        return Character.GetAllCharacters().Except(before).Single().GetComponent<SquadAgent>();
    }

    /// <summary>
    /// Presses the button over the screen point of a world position and keeps it down for hold
    /// frames, so a longer hold can change what the game does with the click.
    /// </summary>
    static void Click(KeyCode button, Vector3 world, int hold = 1)
    {
        Input.SetMousePosition(Camera.main.WorldToScreenPoint(world));
        Input.SetKey(button, true); Engine.Run(hold);
        Input.SetKey(button, false); Engine.Step();
    }

    /// <summary>
    /// Presses Home at screen centre (960, 540) for one frame, then runs 20 frames so the world
    /// settles before the test acts.
    /// </summary>
    static Started Start()
    {
        var w = new Started();
        Input.SetMousePosition(new Vector3(960, 540));
        Input.SetKey(KeyCode.Home, true); Engine.Step();
        Input.SetKey(KeyCode.Home, false); Engine.Run(20);
        return w;
    }

    static void Press(string text, int frames = 2) { GUI.Press(text); Engine.Run(frames); }

    /// <summary>
    /// Stops silently when max frames pass, so a test that times out fails at its next assertion
    /// rather than here.
    /// </summary>
    static void RunUntil(System.Func<bool> done, int max = 1500) { for (int i = 0; i < max && !done(); i++) Engine.Step(); }

    /// <summary>
    /// Matches substrings, unlike Assert.Contains(text, GUI.Drawn), which needs an exact label.
    /// </summary>
    static bool Drawn(string text) => GUI.Drawn.Any(d => d.Contains(text));

    static void Menu(Component c, string command, int hold = 1)
    {
        // Right-clicks 0.9 m above the component's origin to hit the body and open its context
        // menu, then picks the command.
        Click(KeyCode.Mouse1, c.transform.position + Vector3.up * .9f, hold);
        Press(command);
    }

    [Fact]
    public void J5_1_TalkOpensDialogueAnswersAndCloses()
    {
        using var w = Start();
        var npc = Spawn("neutro");
        Menu(npc.Body, "Conversar");
        RunUntil(() => NpcDialogue.Visible);
        Assert.True(Drawn("Saudações. O que você quer saber?"));
        Press("Me fale sobre a sua facção.");
        // Collects lore variants 0 to 2 for the NPC's faction; the assertion passes if any drawn
        // label equals one of them.
        var lore = Enumerable.Range(0, 3).Select(i => DialogueLore.Faction(HumanFactions.Id(npc.Body), i));
        Assert.Contains(GUI.Drawn, lore.Contains);
        Press("Encerrar conversa [Esc]");
        Assert.False(NpcDialogue.Visible);

        var foe = Spawn("inimigo");
        // A hostile character answers the talk command with a bark and never opens the dialogue
        // window.
        Menu(foe.Body, "Conversar", 25);
        Assert.True(Drawn("Afaste-se!"));
        Assert.False(NpcDialogue.Visible);
    }

    static int Coins(Humanoid h) => h.GetInventory().CountItems("$item_coins");

    [Fact]
    public void J5_2_RecruitForCoinsAfterTheTalk()
    {
        using var w = Start();
        // Both recruit chances are forced to 100 so that the recruit option reliably appears after
        // the three dialogue lines.
        foreach (var key in new[] { "ChanceRecrutarIniciante", "ChanceRecrutarVeterano" }) World.Plugin.Config.Bind("Dialogos", key, 0f).Value = 100f;
        var npc = Spawn("neutro");
        Menu(npc.Body, "Conversar");
        RunUntil(() => NpcDialogue.Visible);
        Press("Você se juntaria ao meu grupo?");
        Press("Seu trabalho merece um pagamento justo.");
        Press("Minha proposta é séria. Vamos seguir juntos?");
        string recruit = "Recrutar — " + npc.RecruitmentCost + " moedas";
        Assert.Contains(recruit, GUI.Drawn);
        // With no coins the first press fails, and Recruited stays false.
        Press(recruit);
        Assert.False(npc.Recruited);
        w.Player.GetInventory().AddItem(ZNetScene.instance.GetPrefab("Coins"), npc.RecruitmentCost + 5);
        Press(recruit);
        Assert.True(npc.Recruited);
        Assert.True(npc.GetComponent<ZNetView>().GetZDO().GetBool("vs_recruited"));
        // The player gets cost + 5 coins and pays exactly the cost, so 5 remain.
        Assert.Equal(5, Coins(w.Player));
        Assert.Contains("Conte comigo. Vamos seguir juntos.", GUI.Drawn);
    }

    static BodyHealth Downed(Vector3 at)
    {
        // Instantiates the human prefab directly instead of through the spawn command, then runs 5
        // frames so it is initialized before it takes damage.
        var agent = Object.Instantiate(Plugin.HumanPrefab, at, Quaternion.identity).GetComponent<SquadAgent>();
        agent.Initialize(false, 0, -1, -1, 0);
        Engine.Run(5);
        // Two blunt hits at 97% and then 50% of max health, each followed by a frame, bring the
        // body low enough that the callers can carry it.
        foreach (var share in new[] { .97f, .5f })
        {
            var hit = new HitData();
            hit.m_damage.m_blunt = agent.Body.GetMaxHealth() * share;
            agent.Body.Damage(hit);
            Engine.Step();
        }
        return BodyHealth.Of(agent.Body);
    }

    static PrisonBed Cell(Started w, Vector3 offset)
    {
        var at = w.Player.transform.position + offset;
        // Snaps the height to the terrain so the cell stands on the ground 6 m ahead of the
        // player.
        at.y = WorldGenerator.instance.GetHeight(at.x, at.z);
        var cell = Object.Instantiate(ZNetScene.instance.GetPrefab("VS_WoodenCell"), at, Quaternion.identity);
        Engine.Run(5);
        return cell.GetComponent<PrisonBed>();
    }

    [Fact]
    public void J5_5_WoodenCellTakesACarriedHumanAndFreesIt()
    {
        using var w = Start();
        var hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
        // The cell must be one of the hammer's build pieces.
        Assert.Contains(hammer.m_pieces, p => p.GetComponent<WoodenCell>());
        var away = w.Player.transform.position + Vector3.back * 2;
        var cell = Cell(w, new Vector3(0, 0, 6));
        // Trying to imprison while carrying no one only shows a hint.
        Menu(cell, "Aprisionar personagem carregado");
        Assert.True(Drawn("Selecione quem está carregando um NPC."));
        var captive = Downed(w.Player.transform.position + Vector3.right);
        Assert.True(BodyHealth.Of(w.Player).Carry(captive));
        Menu(cell, "Aprisionar personagem carregado");
        RunUntil(() => PrisonerCustody.Held(captive.Body));
        Assert.True(PrisonerCustody.PlayerHeld(captive.Body));
        Assert.True(Drawn("Prisioneiro sob custódia."));
        // Right-clicking the ground 2 m behind the player moves them there; the walk has 500
        // frames to come within 1.3 m before the release.
        Click(KeyCode.Mouse1, away);
        RunUntil(() => Vector3.Distance(w.Player.transform.position, away) < 1.3f, 500);
        Menu(cell, "Libertar");
        RunUntil(() => !PrisonerCustody.Held(captive.Body));
        Assert.True(Drawn("Prisioneiro libertado."));
    }

    // A captive carried into a cell 6 m away and healed there.
    static (PrisonBed, BodyHealth) HealedPrisoner(Started w)
    {
        var cell = Cell(w, new Vector3(0, 0, 6));
        var captive = Downed(w.Player.transform.position + Vector3.right);
        BodyHealth.Of(w.Player).Carry(captive);
        Assert.True(PrisonerCustody.Place(w.Player, cell));
        captive.State = new HealthState();
        Engine.Run(50);
        return (cell, captive);
    }

    [Fact]
    public void J5_5_APrisonerOnItsFeetCanBeExecuted()
    {
        using var w = Start();
        var (cell, captive) = HealedPrisoner(w);
        // Execution needs a prisoner who is standing, not lying down.
        Assert.False(captive.LyingDown);
        Menu(cell, "Interagir com prisioneiro");
        Press("Executar");
        RunUntil(() => Drawn("Personagem executado."));
        Assert.True(Drawn("Personagem executado."));
    }

    static void Answer(SquadAgent npc, int step, bool right)
    {
        // The story at a step comes in variant 0 or 1; the variant whose four answers are all on
        // screen is chosen, and First throws if neither matches. A wrong answer is the next one
        // round, so Correct 3 gives answer 0.
        var st = new[] { 0, 1 }.Select(v => PrisonDialogueStory.Build(npc.FactionId, v, step)).First(x => x.Answers.All(GUI.Drawn.Contains));
        Press(st.Answers[right ? st.Correct : (st.Correct + 1) % 4]);
    }

    [Fact]
    public void J5_3_HeldPrisonerIsPersuadedInFourSteps()
    {
        using var w = Start();
        // Chances at 100 make the persuasion option always appear; the interval of 10 s sets the
        // cool-down after a failed attempt.
        foreach (var key in new[] { "ChanceIniciante", "ChanceVeterano" }) World.Plugin.Config.Bind("DialogosPrisioneiros", key, 0f).Value = 100f;
        World.Plugin.Config.Bind("DialogosPrisioneiros", "IntervaloSegundos", 0f).Value = 10f;
        var (cell, captive) = HealedPrisoner(w);
        var npc = captive.GetComponent<SquadAgent>();
        for (int attempt = 0; attempt < 2; attempt++)
        {
            Menu(cell, "Interagir com prisioneiro");
            Press("Conversar");
            RunUntil(() => NpcDialogue.Visible, 300);
            Press("Você se juntaria ao meu grupo?");
            Assert.Contains("Convencimento • 1 / 4", GUI.Drawn);
            if (attempt == 0)
            {
                // The first attempt fails on purpose: a refusal is shown and a cool-down starts,
                // and the loop then waits up to 1000 frames for it to run out.
                Answer(npc, 0, false);
                Assert.Contains(PrisonDialogueStory.Refusal(0), GUI.Drawn);
                Assert.True(PrisonRecruitment.Remaining(npc) > 0);
                Press("Encerrar conversa [Esc]");
                RunUntil(() => PrisonRecruitment.Remaining(npc) == 0, 1000);
                continue;
            }
            // The second attempt answers all four steps correctly, which recruits the prisoner and
            // ends custody.
            for (int step = 0; step < 4; step++) Answer(npc, step, true);
        }
        Assert.True(npc.Recruited);
        Assert.False(PrisonerCustody.Held(captive.Body));
    }

    [Fact]
    public void J5_4_MerchantSellsAndBuysForCoins()
    {
        using var w = Start();
        var npc = Spawn("neutro");
        // Marks the NPC as a base merchant through its network data so the trade command appears.
        npc.GetComponent<ZNetView>().GetZDO().Set("vs_base_merchant", true);
        Menu(npc.Body, "Negociar");
        RunUntil(() => BaseMarket.Visible);
        var inv = w.Player.GetInventory();
        string raspberries = "$item_raspberry ×5 — 10 moedas (";
        // The first press picks whichever raspberry offer label is drawn; the player has no coins,
        // so the purchase is refused.
        Press(GUI.Drawn.First(t => t.StartsWith(raspberries)));
        Assert.Contains("Moedas insuficientes.", GUI.Drawn);
        inv.AddItem(ZNetScene.instance.GetPrefab("Ruby"), 1);
        Press("Vender objetos de valor");
        // Selling one ruby yields 20 coins; buying the raspberry stack for 10 then leaves 10
        // coins, 5 raspberries and no ruby.
        Assert.Contains("Venda: 20 moedas.", GUI.Drawn);
        Press(raspberries + "8)");
        Assert.Contains("Compra realizada.", GUI.Drawn);
        Assert.Equal(10, Coins(w.Player));
        Assert.Equal(5, inv.CountItems("$item_raspberry"));
        Assert.Equal(0, inv.CountItems("$item_ruby"));
    }

    /// <summary>
    /// Builds a bare network object on the piece layer, standing on the terrain at the given
    /// offset.
    /// </summary>
    static T Piece<T>(Started w, string name, Vector3 offset, Vector3 size) where T : Component
    {
        var at = w.Player.transform.position + offset;
        at.y = WorldGenerator.instance.GetHeight(at.x, at.z);
        var go = new GameObject(name) { layer = LayerMask.NameToLayer("piece") };
        go.transform.position = at;
        go.AddComponent<ZNetView>();
        var box = go.AddComponent<BoxCollider>();
        (box.center, box.size) = (Vector3.up * size.y / 2, size);
        return go.AddComponent<T>();
    }

    static TeleportWorld Portal(Started w, Vector3 offset)
    {
        // The portal body is 2 × 3 × 0.4 m, and a child trigger box of 1.6 × 3 × 0.4 m centred 1.5
        // m up carries the teleport trigger.
        var portal = Piece<TeleportWorld>(w, "portal_wood", offset, new Vector3(2, 3, .4f));
        var trigger = new GameObject("trigger");
        trigger.transform.SetParent(portal.transform, false);
        var box = trigger.AddComponent<BoxCollider>();
        (box.isTrigger, box.center, box.size) = (true, Vector3.up * 1.5f, new Vector3(1.6f, 3, .4f));
        trigger.AddComponent<TeleportWorldTrigger>();
        return portal;
    }

    [Fact]
    public void J5_6_PortalMenuTravelsToThePortalWithTheSameTag()
    {
        using var w = Start();
        var here = Portal(w, new Vector3(0, 0, 5));
        var there = Portal(w, new Vector3(60, 0, 60));
        Click(KeyCode.Mouse1, here.transform.position + Vector3.up * 1.5f);
        RunUntil(() => GUI.Drawn.Contains("Alterar nome"), 500);
        Press("Alterar nome");
        Assert.True(TextInput.IsVisible());
        TextInput.instance.Accept("casa");
        Assert.Equal("casa", here.GetText());
        Click(KeyCode.Mouse1, here.transform.position + Vector3.up * 1.5f);
        RunUntil(() => GUI.Drawn.Contains("Atravessar"), 500);
        Assert.Contains("Portal", GUI.Drawn);
        // With no other portal sharing the tag, travelling leaves the player within 6 m of the
        // starting portal.
        Press("Atravessar", 100);
        Assert.True(Vector3.Distance(w.Player.transform.position, here.transform.position) < 6f);
        // Once the far portal, at (60, 0, 60), has the same tag, travelling puts the player within
        // 3 m of it.
        there.SetText("casa");
        Click(KeyCode.Mouse1, here.transform.position + Vector3.up * 1.5f);
        RunUntil(() => GUI.Drawn.Contains("Atravessar"), 500);
        Press("Atravessar", 100);
        Assert.True(Vector3.Distance(w.Player.transform.position, there.transform.position) < 3f);

        var recruit = Spawn("neutro");
        recruit.transform.position = w.Player.transform.position + Vector3.right;
        // The agreement flag plus exactly the cost in coins lets RecruitBy succeed without the
        // dialogue.
        recruit.GetComponent<ZNetView>().GetZDO().Set("vs_recruit_agreed", true);
        w.Player.GetInventory().AddItem(ZNetScene.instance.GetPrefab("Coins"), recruit.RecruitmentCost);
        Assert.Equal("Companheiro recrutado!", recruit.RecruitBy(w.Player));
        // Points 3 m to either side of the far portal and 0.4 m along negative z, snapped to the
        // terrain.
        Vector3 Beside(float x) { var at = there.transform.position + new Vector3(x, 0, -.4f); at.y = WorldGenerator.instance.GetHeight(at.x, at.z); return at; }
        recruit.transform.position = Beside(-3);
        // Left-click selects the recruit; the right-click on the far side orders it to move, and
        // the test expects it to end up within 3 m of the first portal.
        Click(KeyCode.Mouse0, recruit.Body.GetCenterPoint());
        Click(KeyCode.Mouse1, Beside(3));
        RunUntil(() => Vector3.Distance(recruit.transform.position, here.transform.position) < 3f, 500);
        Assert.True(Vector3.Distance(recruit.transform.position, here.transform.position) < 3f);
    }

    [Fact]
    public void J5_7_AltarOfferingUsesTheUnitsItemsAndQueuesTheBoss()
    {
        using var w = Start();
        var bowl = Piece<OfferingBowl>(w, "offeraltar", new Vector3(0, 0, 5), new Vector3(1, 1, 1));
        (bowl.m_bossItem, bowl.m_bossItems) = (ZNetScene.instance.GetPrefab("Amber").GetComponent<ItemDrop>(), 3);
        void Offer()
        {
            Click(KeyCode.Mouse1, bowl.transform.position + Vector3.up * .5f);
            RunUntil(() => GUI.Drawn.Contains("Oferecer e invocar"), 500);
            Press("Oferecer e invocar");
        }
        Offer();
        Assert.True(Drawn("Precisa de 3 × $item_amber"));
        Assert.False(bowl.IsBossSpawnQueued());
        w.Player.GetInventory().AddItem(ZNetScene.instance.GetPrefab("Amber"), 4);
        Offer();
        Assert.True(bowl.IsBossSpawnQueued());
        Assert.Equal(1, w.Player.GetInventory().CountItems("$item_amber"));
    }

    static ShipControlls Karve(Started w, Vector3 offset)
    {
        // Fakes a ship hull as a 3 × 0.3 × 8 m breakable piece on the vehicle layer with 500
        // health.
        var ship = Piece<WearNTear>(w, "Karve", offset, new Vector3(3, .3f, 8));
        ship.gameObject.layer = LayerMask.NameToLayer("vehicle");
        ship.m_health = 500f;
        var helm = new GameObject("rudder") { layer = ship.gameObject.layer };
        helm.transform.SetParent(ship.transform, false);
        // The rudder sits 3 m toward the hull's back and 0.3 m up; its ShipControlls points at a
        // Ship added to the hull.
        helm.transform.localPosition = new Vector3(0, .3f, -3);
        helm.AddComponent<BoxCollider>().size = new Vector3(.5f, 1.5f, .5f);
        var controls = helm.AddComponent<ShipControlls>();
        controls.m_ship = ship.gameObject.AddComponent<Ship>();
        return controls;
    }

    static void Hold(KeyCode key, int frames) { Input.SetKey(key, true); Engine.Run(frames); Input.SetKey(key, false); Engine.Step(); }

    [Fact]
    public void J5_8_PilotTakesTheHelmAndTheArrowsSailTheShip()
    {
        using var w = Start();
        var helm = Karve(w, new Vector3(0, 0, 7));
        var ship = helm.m_ship;
        // Clicking the helm from shore only shows the hint to board, and sailing stays off.
        Click(KeyCode.Mouse1, helm.transform.position + Vector3.up * .75f);
        RunUntil(() => Drawn("Suba a bordo"), 300);
        Assert.True(Drawn("Suba a bordo e aproxime-se do leme sem excesso de peso."));
        Assert.False(StrategicSailing.Active);
        var deck = ship.transform.position + new Vector3(0, .3f, 1.5f);
        Click(KeyCode.Mouse1, deck);
        // Right-clicking the deck, 1.5 m ahead of the hull's centre, walks the player aboard, and
        // the wait ends once the player stands on this ship near that point.
        RunUntil(() => w.Player.GetStandingOnShip() == ship && Vector3.Distance(w.Player.transform.position, deck) < 1.3f, 500);
        Click(KeyCode.Mouse1, helm.transform.position + Vector3.up * .75f);
        RunUntil(() => StrategicSailing.Active, 300);
        Assert.Equal(w.Player, StrategicSailing.Pilot);
        Assert.Contains("Vida do barco  500 / 500", GUI.Drawn);
        var (at, heading) = (ship.transform.position, ship.transform.forward);
        // Two short up-arrow taps and a long right-arrow hold must carry the ship more than 2 m
        // along its first heading, turn it more than 5° to the right (a positive signed angle
        // about up), and keep the pilot within 0.5 m of the helm.
        Hold(KeyCode.UpArrow, 3);
        Hold(KeyCode.UpArrow, 3);
        Hold(KeyCode.RightArrow, 150);
        Assert.True(Vector3.Dot(ship.transform.position - at, heading) > 2f);
        Assert.True(Vector3.SignedAngle(heading, ship.transform.forward, Vector3.up) > 5f);
        Assert.True(Vector3.Distance(w.Player.transform.position, helm.transform.position) < .5f);
    }
}
