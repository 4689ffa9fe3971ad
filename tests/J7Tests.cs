/*
 * Runs the squad mod end to end inside a started game world, where each fact builds a fresh
 * Started world, steps the engine and checks one behavior: hunger, carry weight, cold and rest,
 * attribute growth, reload persistence, death, the human prefab, settings, zone loading, group
 * sleep and combat orders. Shared helpers recruit a human the way play does, with key presses, the
 * spawn command, an agreement flag and a coin payment. Other helpers simulate input (Press, Click,
 * LieDown), write config values (Set), and build hits, wall colliders and items (Hit, Box, Gear).
 */
using System.Linq;
using UnityEngine;
using ValheimSquad;
using Rentevex.Example;
using Xunit;

namespace Rentevex.Tests;

public class J7Tests
{
    /// <summary>
    /// xUnit creates a new instance per fact, so the language is set before every test and
    /// localized names and drawn text resolve the same way each run.
    /// </summary>
    public J7Tests() => Localization.instance.SetLanguage("English");

    /// <summary>
    /// Spawns one neutral human, takes the newest entry of SquadAgent.All as that human, pays
    /// exactly its RecruitmentCost in coins and requires RecruitBy to succeed. It then replaces the
    /// recruit's inventory with one of each named prefab, in the order given.
    /// </summary>
    static SquadAgent Recruit(Started w, params string[] items)
    {
        Input.SetMousePosition(new Vector3(960f, 540f));
        Press(KeyCode.Home);
        Assert.Contains("1 NPC(s)", Started.Type("squad_spawn neutro 1"));
        var agent = SquadAgent.All.Last();
        // Puts the player one unit beside the new agent before the second Home press and the
        // recruit call.
        w.Player.transform.position = agent.transform.position + Vector3.right;
        Press(KeyCode.Home);
        // The agreement flag is stored on the agent's ZDO, so RecruitBy, which runs next, sees an
        // agreed recruit.
        agent.GetComponent<ZNetView>().GetZDO().Set("vs_recruit_agreed", true);
        w.Player.GetInventory().AddItem(ZNetScene.instance.GetPrefab("Coins"), agent.RecruitmentCost);
        Assert.Equal("Companheiro recrutado!", agent.RecruitBy(w.Player));
        // Clears whatever the body spawned with, so tests can compare exact item counts and order.
        agent.Body.GetInventory().RemoveAll();
        foreach (var item in items) agent.Body.GetInventory().AddItem(ZNetScene.instance.GetPrefab(item), 1);
        return agent;
    }

    /// <summary>
    /// Holds the key for one engine step and releases it for another, so both the down and the up
    /// state are seen by a frame.
    /// </summary>
    static void Press(KeyCode key)
    {
        Input.SetKey(key, true);
        Engine.Step();
        Input.SetKey(key, false);
        Engine.Step();
    }

    /// <summary>
    /// Bind returns the entry for section and key and uses value only as the default, so the
    /// assignment is still needed when the entry already exists with another value.
    /// </summary>
    static void Set<T>(string section, string key, T value) => World.Plugin.Config.Bind(section, key, value).Value = value;

    [Fact]
    public void HungerDrainsRecruitEatsAndStarves()
    {
        using var w = new Started();
        var agent = Recruit(w, "Raspberry");
        // One hunger point per second makes the drain easy to predict over the one-second steps
        // below.
        Set("Fome", "SegundosPorPonto", 1f);
        var hunger = HumanHunger.Of(agent.Body);
        // The fixed timestep matches the one-second step passed to Engine.Run, so 60 steps cover
        // 60 seconds of game time.
        Time.fixedDeltaTime = 1f;
        Engine.Run(60, 1f);
        Assert.Equal(0, agent.Body.GetInventory().CountItems("$item_raspberry"));
        Assert.InRange(hunger.Value, 240f, 260f);
        // Another 280 seconds with the only food already eaten must starve the recruit.
        Engine.Run(280, 1f);
        Assert.True(agent.Body.IsDead());
    }

    [Fact]
    public void StrengthSetsCarryCapacityAndEncumberedMoverRecoversNoStamina()
    {
        using var w = new Started();
        var agent = Recruit(w);
        var body = agent.Body;
        body.GetInventory().AddItem(ZNetScene.instance.GetPrefab("Stone"), 150);
        var data = Individual.Of(body).Data;
        // The 200 baseline is checked on the player before the recruit's strength changes, so the
        // recruit's capacity shift cannot come from a changed default.
        Assert.Equal(200f, w.Player.GetMaxCarryWeight());
        data.Strength = 100f;
        Assert.False(body.IsEncumbered());
        data.Strength = 1f;
        Assert.True(body.IsEncumbered());
        // Spending stamina first leaves room to recover, so "no change while moving" and "rises
        // after stopping" can both be measured.
        body.UseStamina(60f);
        float spent = body.GetStaminaPercentage();
        agent.Move(body.transform.position + Vector3.forward * 40f);
        Engine.Run(100);
        Assert.True(body.GetVelocity().magnitude > .1f);
        // While the recruit walks under 150 stone with Strength 1, stamina must stay equal to
        // three decimals. After Stop it must gain more than 5 percentage points.
        Assert.Equal(spent, body.GetStaminaPercentage(), 3);
        agent.Stop();
        Engine.Run(100);
        Assert.True(body.GetStaminaPercentage() > spent + .05f);
    }

    /// <summary>
    /// Builds a hit with the given damage and attacker, so code reacting to the hit can tell who
    /// struck.
    /// </summary>
    static HitData Hit(Character attacker, float damage)
    {
        var hit = new HitData(damage);
        hit.SetAttacker(attacker);
        return hit;
    }

    /// <summary>
    /// Adds a bare box collider on the piece layer, with no mesh or Piece component; the cold test
    /// builds its roof and walls from these.
    /// </summary>
    static void Box(Vector3 center, Vector3 size)
    {
        var go = new GameObject("wall") { layer = LayerMask.NameToLayer("piece") };
        go.transform.position = center;
        go.AddComponent<BoxCollider>().size = size;
    }

    [Fact]
    public void RecruitFreezesOutsideAndRestsByFireUnderRoof()
    {
        using var w = new Started();
        var agent = Recruit(w);
        agent.Stop();
        // Registers a cold environment and forces it, so the recruit standing in the open picks up
        // the Cold effect within 60 steps.
        EnvMan.instance.m_environments.Add(new EnvSetup { m_name = "Snow", m_isCold = true });
        EnvMan.instance.SetForceEnvironment("Snow");
        Engine.Run(60);
        var seman = agent.Body.GetSEMan();
        Assert.True(seman.HaveStatusEffect("Cold".GetStableHashCode()));
        Vector3 p = agent.Body.transform.position;
        w.Player.PlacePiece(ZNetScene.instance.GetPrefab("fire_pit").GetComponent<Piece>(), p + Vector3.right, Quaternion.identity, false, false);
        // The roof is a 20×20 slab 2.5 units above the recruit's feet, over the fire pit placed
        // one unit to its right.
        Box(p + Vector3.up * 2.5f, new Vector3(20f, .2f, 20f));
        // Each wall stands 2 units out and is thin along its own axis. For Vector3.right, x is not
        // 0, so the size is (.2, 4, 20), a wall facing the x direction.
        foreach (var side in new[] { Vector3.right, Vector3.left, Vector3.forward, Vector3.back })
            Box(p + side * 2f + Vector3.up, side.x != 0 ? new Vector3(.2f, 4f, 20f) : new Vector3(20f, 4f, .2f));
        // Half-second steps, so the 60 steps below give 30 seconds by the fire under the roof.
        Time.fixedDeltaTime = .5f;
        Engine.Run(60, .5f);
        Assert.False(seman.HaveStatusEffect("Cold".GetStableHashCode()));
        Assert.True(seman.HaveStatusEffect("VS_Rested".GetStableHashCode()));
    }

    [Fact]
    public void OldSaveMigratesAndRunningAndHitsRaiseAttributesWithNotice()
    {
        using var w = new Started(0);
        // Stores an old-format v1 attribute record, which startup must migrate into the unified
        // data.
        w.Player.m_customData["vs_attributes_v1"] = "{\"Name\":\"Survivor\",\"Athletics\":2,\"Defense\":3}";
        w.Player.GetSkills().GetSkill(Skills.SkillType.Run).m_level = 30f;
        Engine.Run(60);
        var survivor = Individual.Of(w.Player).Data;
        // After migration the revision is 1 and Athletics is 30, taken from the run skill level
        // rather than the stored 2; Defense keeps its stored 3.
        Assert.Equal((1, 30f, 3f), (survivor.UnifiedRevision, survivor.Athletics, survivor.Defense));
        var agent = Recruit(w);
        var data = Individual.Of(agent.Body).Data;
        // Starting just under 2 means a small gain from running crosses the whole value and must
        // raise the "Atletismo → 2" notice.
        data.Athletics = 1.999f;
        agent.Move(agent.transform.position + Vector3.forward * 30f);
        Engine.Run(100);
        Assert.True(data.Athletics > 2f);
        Assert.Contains(GUI.Drawn, t => t.Contains("Atletismo → 2"));
        Started.Type("squad_spawn inimigo 1");
        float toughness = data.Toughness;
        // The enemy spawned just before is the last in SquadAgent.All; being hit by it must raise
        // Toughness.
        agent.Body.Damage(Hit(SquadAgent.All.Last().Body, 20f));
        Assert.True(data.Toughness > toughness);
    }

    [Fact]
    public void RecruitKeepsNameLookInventoryAndPaceAcrossReload()
    {
        using var w = new Started();
        var agent = Recruit(w, "Wood", "Raspberry");
        agent.Mode = MovementMode.Walk;
        var look = agent.GetComponent<VisEquipment>();
        // Name and look are captured as a tuple, so one equality check covers all four after
        // reload.
        var before = (agent.Body.m_name, look.m_modelIndex, look.m_hairItem, look.m_skinColor);
        var zdo = agent.GetComponent<ZNetView>().GetZDO();
        // Only the GameObject is destroyed, not its ZDO, so the scene rebuilds the agent from
        // stored data. NotSame below proves it is a new instance.
        Object.Destroy(agent.gameObject);
        Engine.Run(5);
        var back = ZNetScene.instance.FindInstance(zdo).GetComponent<SquadAgent>();
        Assert.NotSame(agent, back);
        look = back.GetComponent<VisEquipment>();
        Assert.Equal(before, (back.Body.m_name, look.m_modelIndex, look.m_hairItem, look.m_skinColor));
        // Order matters: Recruit added Wood before Raspberry, and the reloaded inventory must list
        // them the same way.
        Assert.Equal(new[] { "$item_wood", "$item_raspberry" }, back.Body.GetInventory().GetAllItems().Select(i => i.m_shared.m_name));
        Assert.True(back.Recruited);
        Assert.Equal(MovementMode.Walk, back.Mode);
    }

    [Fact]
    public void DeadRecruitLeavesGraveAndPinAndSurvivorDeathCostsSkills()
    {
        using var w = new Started();
        var agent = Recruit(w, "Wood", "Raspberry");
        string name = agent.Body.m_name;
        Started.Type("squad_spawn inimigo 1");
        var enemy = SquadAgent.All.Last().Body;
        // Up to 20 hits of 500, with 5 steps after each, stopping as soon as the recruit dies, so
        // death handling is given steps to run.
        for (int i = 0; i < 20 && !agent.Body.IsDead(); i++) { agent.Body.Damage(Hit(enemy, 500f)); Engine.Run(5); }
        Assert.True(agent.Body.IsDead());
        Engine.Run(60);
        var grave = Object.FindObjectsOfType<TombStone>().Single();
        // The grave must hold both items the recruit carried.
        Assert.Equal(2, grave.GetComponent<Container>().GetInventory().NrOfItems());
        Assert.Contains(Minimap.instance.m_pins, p => p.m_type == Minimap.PinType.Death && p.m_name == name);
        // With 25% loss, the player's Swords level 40 drops to 30 and Strength 20 drops to 15 on
        // death.
        Set("Death", "SurvivorSkillLossPercent", 25f);
        w.Player.GetSkills().GetSkill(Skills.SkillType.Swords).m_level = 40f;
        Individual.Of(w.Player).Data.Strength = 20f;
        for (int i = 0; i < 20 && !w.Player.IsDead(); i++) { w.Player.Damage(Hit(enemy, 500f)); Engine.Run(5); }
        Assert.True(w.Player.IsDead());
        Assert.Equal((30f, 15f), (w.Player.GetSkills().GetSkill(Skills.SkillType.Swords).m_level, Individual.Of(w.Player).Data.Strength));
    }

    [Fact]
    public void HumanPrefabIsThePlayerPrefabWithTheModsParts()
    {
        using var w = new Started();
        var human = ZNetScene.instance.GetPrefab("VS_Human");
        var player = ZNetScene.instance.GetPrefab("Player");
        // The human copies the player's run speed, layer, collider and persistent ZNetView, but
        // must carry none of the player-only components.
        Assert.Null(human.GetComponent<Player>());
        Assert.Null(human.GetComponent<PlayerController>());
        Assert.Equal(("Andarilho", player.GetComponent<Player>().m_runSpeed), (human.GetComponent<Humanoid>().m_name, human.GetComponent<Humanoid>().m_runSpeed));
        Assert.Equal(player.layer, human.layer);
        Assert.True(human.GetComponent<CapsuleCollider>() && human.GetComponent<ZNetView>().m_persistent);
        foreach (var part in new[] { typeof(Individual), typeof(CompanionStamina), typeof(BodyHealth), typeof(CompanionSkills), typeof(CompanionStatus),
            typeof(CompanionFood), typeof(HumanHunger), typeof(HumanBrain), typeof(SquadAgent) })
            Assert.NotNull(human.GetComponent(part));
    }

    [Fact]
    public void SettingsChangeWhatTheyName()
    {
        using var w = new Started();
        Input.SetMousePosition(new Vector3(960f, 540f));
        GUI.Press("Info");
        Engine.Run(2);
        // Reads the single drawn line with the interval, so the value can be compared before and
        // after the setting changes.
        string Interval() => GUI.Drawn.Single(t => t.StartsWith("Attack interval: "));
        string before = Interval();
        Set("Combat", "AttackInterval", 4.8f);
        Engine.Run(2);
        // The slice drops the 17-character "Attack interval: " prefix and the last two characters.
        // Setting 4.8 must double the shown number, compared to one decimal.
        Assert.Equal(float.Parse(before[17..^2]) * 2f, float.Parse(Interval()[17..^2]), 1);
        // A 30-second interval makes 300 one-second steps long enough for encounters once enabled.
        // The disabled run must leave the human count unchanged.
        Set("World", "EncounterInterval", 30f);
        Set("World", "EnableEncounters", false);
        int humans = SquadAgent.All.Count;
        Time.fixedDeltaTime = 1f;
        Engine.Run(300, 1f);
        Assert.Equal(humans, SquadAgent.All.Count);
        Set("World", "EnableEncounters", true);
        Engine.Run(300, 1f);
        Assert.True(SquadAgent.All.Count > humans);
    }

    [Fact]
    public void FarRecruitKeepsItsAreaLoadedAndReloadedBodyWaitsForGround()
    {
        using var w = new Started();
        var agent = Recruit(w);
        agent.Stop();
        Vector3 spot = agent.transform.position;
        var zdo = agent.GetComponent<ZNetView>().GetZDO();
        Engine.Run(30);
        // Moves the player 600 units away while the recruit stays behind, so its area loads only
        // if the keep-loaded setting holds it.
        w.Player.transform.position += new Vector3(600f, 0f, 0f);
        Engine.Run(100);
        // Unity's bool conversion is false for a destroyed object, so this means the recruit still
        // exists.
        Assert.True(agent);
        Assert.True(ZoneSystem.instance.IsZoneLoaded(spot));
        Assert.False(RegionLoadingGuard.Holding(agent.Body));
        // With keeping off, the recruit's area unloads, destroying the agent, while its ZDO is
        // kept for the reload below.
        Set("World", "KeepSquadAreasLoaded", false);
        Engine.Run(300);
        Assert.False(agent);
        Assert.False(ZoneSystem.instance.IsZoneLoaded(spot));
        Set("World", "KeepSquadAreasLoaded", true);
        w.Player.transform.position -= new Vector3(600f, 0f, 0f);
        GameObject back = null;
        // Polls up to 50 single steps until the scene has rebuilt an instance from the saved ZDO.
        for (int i = 0; i < 50 && !back; i++) { Engine.Step(); back = ZNetScene.instance.FindInstance(zdo); }
        var body = back.GetComponent<Character>();
        // A fresh body is held by the guard at first and released within 100 steps. It must end
        // within .5 of where it stood, so it did not fall or drift.
        Assert.True(RegionLoadingGuard.Holding(body));
        Engine.Run(100);
        Assert.False(RegionLoadingGuard.Holding(body));
        Assert.True(Vector3.Distance(spot, body.transform.position) < .5f);
    }

    /// <summary>
    /// Projects the world point to screen coordinates before the press, so clicks aim at objects
    /// the way the mouse would.
    /// </summary>
    static void Click(KeyCode button, Vector3 point)
    {
        Input.SetMousePosition(Camera.main.WorldToScreenPoint(point));
        Press(button);
    }

    /// <summary>
    /// Left-click selects the body, right-click targets the bed, and the "Lie down" order is given.
    /// The loop then waits up to 500 steps for the body to rest.
    /// </summary>
    static void LieDown(Character body, Bed bed)
    {
        Click(KeyCode.Mouse0, body.GetCenterPoint());
        Click(KeyCode.Mouse1, bed.transform.position);
        GUI.Press("Lie down");
        for (int i = 0; i < 500 && !BodyHealth.IsResting(body); i++) Engine.Step();
        Assert.True(BodyHealth.IsResting(body));
    }

    [Fact]
    public void SquadSleepsOnlyWhenEveryoneIsInBedAndWoundsMend()
    {
        using var w = new Started();
        var agent = Recruit(w);
        var wounds = BodyHealth.Of(agent.Body).State;
        (wounds.Parts[1], wounds.Blunt[1]) = (60f, 40f);
        var beds = new[] { 3f, -3f }.Select(x =>
        {
            Vector3 p = w.Player.transform.position + new Vector3(x, 0f, 3f);
            p.y = WorldGenerator.instance.GetHeight(p.x, p.z);
            return Object.Instantiate(ZNetScene.instance.GetPrefab("bed"), p, Quaternion.identity).GetComponent<Bed>();
        }).ToArray();
        ZNet.instance.SetNetTime(700.0);
        LieDown(w.Player, beds[0]);
        Engine.Run(100);
        // Only the player is in bed, so the world must not sleep yet.
        Assert.False(Game.instance.m_sleeping);
        LieDown(agent.Body, beds[1]);
        float before = wounds.Parts[1];
        for (int i = 0; i < 100 && !Game.instance.m_sleeping; i++) Engine.Step();
        Assert.True(Game.instance.m_sleeping);
        Engine.Run(200);
        Assert.False(Game.instance.m_sleeping);
        // Sleep must carry game time to at least 1200 and must have ended within 200 steps.
        Assert.True(ZNet.instance.GetTimeSeconds() >= 1200.0);
        Assert.True(wounds.Parts[1] > before + 30f);
    }

    [Fact]
    public void RecruitFollowsFightsGuardsAndShoots()
    {
        using var w = new Started();
        var agent = Recruit(w);
        Vector3 goal = w.Player.transform.position + new Vector3(15f, 0f, 0f);
        goal.y = WorldGenerator.instance.GetHeight(goal.x, goal.z);
        // A right-click on the ground moves the player, and the recruit follows: the player must
        // get within 2 of the goal, the recruit within 5.
        Click(KeyCode.Mouse1, goal);
        Engine.Run(400);
        Assert.True(Vector3.Distance(w.Player.transform.position, goal) < 2f);
        Assert.True(Vector3.Distance(agent.transform.position, goal) < 5f);
        Started.Type("squad_spawn inimigo 1");
        var enemy = SquadAgent.All.Last().Body;
        float health = enemy.GetHealth();
        enemy.transform.position = agent.transform.position + new Vector3(2f, 0f, 0f);
        // The small hit from the enemy gives the recruit a reason to fight back.
        agent.Body.Damage(Hit(enemy, 5f));
        bool swung = false;
        // Up to 1500 steps, until the recruit has been seen attacking this enemy and the enemy's
        // health has dropped.
        for (int i = 0; i < 1500 && !(swung && enemy.GetHealth() < health); i++) { Engine.Step(); swung |= agent.CombatTarget == enemy && agent.Body.InAttack(); }
        Assert.True(swung);
        Assert.True(enemy.GetHealth() < health);
        // A shield with block power and Defense 100 let the Block order turn into an actual raised
        // guard when the enemy attacks.
        var shield = Gear(agent.Body, "ShieldWood", ItemDrop.ItemData.ItemType.Shield, s => s.m_blockPower = 20f);
        agent.Body.EquipItem(shield, false);
        Individual.Of(agent.Body).Data.Defense = 100f;
        Click(KeyCode.Mouse0, agent.Body.GetCenterPoint());
        GUI.Press("Block");
        Engine.Run(2);
        Assert.True(CombatPosture.Blocking(agent.Body));
        Press(KeyCode.X);
        // The player moves 40 away so only the ordered enemy attack can make the recruit block.
        w.Player.transform.position += new Vector3(0f, 0f, -40f);
        enemy.transform.position = agent.transform.position + new Vector3(2f, 0f, 0f);
        enemy.GetComponent<SquadAgent>().Attack(agent.Body);
        bool raised = false;
        for (int i = 0; i < 1500 && !raised; i++) { Engine.Step(); raised = agent.Body.IsBlocking(); }
        Assert.True(raised);
        GUI.Press("Block");
        Engine.Run(2);
        // A bare projectile prefab, parented under World.Prefabs, for the arrow attack to launch.
        var shot = new GameObject("bow_projectile");
        shot.transform.SetParent(World.Prefabs.transform);
        shot.AddComponent<Projectile>();
        var arrow = new Attack { m_attackType = Attack.AttackType.Projectile, m_attackProjectile = shot, m_projectileVel = 30f };
        Gear(agent.Body, "ArrowWood", ItemDrop.ItemData.ItemType.Ammo, s => (s.m_ammoType, s.m_maxStackSize, s.m_attack) = ("$ammo_arrows", 50, arrow), 20);
        Gear(agent.Body, "Bow", ItemDrop.ItemData.ItemType.Bow, s => (s.m_ammoType, s.m_skillType, s.m_damages.m_pierce, s.m_attack) = ("$ammo_arrows", Skills.SkillType.Bows, 20f,
            new Attack { m_attackType = Attack.AttackType.Projectile, m_attackAnimation = "bow_fire", m_bowDraw = true, m_drawDurationMin = .5f, m_attackRange = 30f }));
        GUI.Press("Ranged");
        Engine.Run(2);
        Started.Type("squad_spawn neutro 1");
        var mark = SquadAgent.All.Last().Body;
        // The mark stands 15 units ahead, within the bow's 30 range, so a ranged recruit can shoot
        // without closing in.
        mark.transform.position = agent.transform.position + new Vector3(0f, 0f, 15f);
        agent.Attack(mark);
        Projectile flying = null;
        for (int i = 0; i < 500 && !flying; i++) { Engine.Step(); flying = Object.FindObjectOfType<Projectile>(); }
        Assert.Same(agent.Body, flying.m_owner);
        // More than 6 units from the mark shows the recruit fired from range instead of walking up
        // to it.
        Assert.True(Vector3.Distance(agent.transform.position, mark.transform.position) > 6f);
    }

    /// <summary>
    /// Creates a minimal item prefab, named "$item_" plus the lowercase name, for example
    /// "ShieldWood" becomes "$item_shieldwood". It applies setup to the shared data, adds count
    /// copies to the owner and returns the added item.
    /// </summary>
    static ItemDrop.ItemData Gear(Humanoid owner, string name, ItemDrop.ItemData.ItemType type, System.Action<ItemDrop.ItemData.SharedData> setup, int count = 1)
    {
        var prefab = new GameObject(name);
        prefab.transform.SetParent(World.Prefabs.transform);
        var shared = prefab.AddComponent<ItemDrop>().m_itemData.m_shared;
        (shared.m_name, shared.m_itemType) = ("$item_" + name.ToLowerInvariant(), type);
        setup(shared);
        return owner.GetInventory().AddItem(prefab, count);
    }
}
