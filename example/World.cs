// The host's part of the start: a single-player world built through the game stand-in, and the
// plug-in loaded the way the loader does.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValheimSquad;

namespace Rentevex.Example;

/// <summary>
/// Build and LoadPlugin store what they make in the static fields below and also return it. A
/// second call overwrites the references but leaves the earlier objects in the scene, since nothing
/// here destroys them.
/// </summary>
public static class World
{
    /// <summary>
    /// Inactive root for every prefab made here. Children of an inactive object stay inactive in
    /// the hierarchy, so components added to them do not wake until Object.Instantiate makes an
    /// active copy, as Build does for the player.
    /// </summary>
    public static GameObject Prefabs;
    public static Plugin Plugin;
    public static Player Player;

    /// <summary>The loader's part: a GameObject with Plugin added, so Awake binds the config and patches.</summary>
    public static Plugin LoadPlugin() => Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();

    /// <summary>The game's part: ZNet in single player, scene prefabs, object database, zones with the game's Dvergr tower location, camera and the local player.</summary>
    public static Player Build(Vector3 spawn = default)
    {
        // Centers the pointer before any other object exists, for example at 960, 540 on a 1920 by
        // 1080 screen.
        Input.SetMousePosition(new Vector3(Screen.width / 2f, Screen.height / 2f));
        Prefabs = new GameObject("_Prefabs");
        Prefabs.SetActive(false);
        // Item takes name, item type, maximum stack, weight and value (0 when left out). Food
        // takes name, health, stamina and regen, so CookedMeat gives 30 health, 10 stamina and 2
        // regen.
        var items = new List<GameObject>
        {
            Item("Wood", ItemDrop.ItemData.ItemType.Material, 50, 2f), Item("Stone", ItemDrop.ItemData.ItemType.Material, 50, 2f),
            Item("Resin", ItemDrop.ItemData.ItemType.Material, 50, .3f), Item("LeatherScraps", ItemDrop.ItemData.ItemType.Material, 50, .5f),
            Item("LinenThread", ItemDrop.ItemData.ItemType.Material, 50, .2f), Item("Coins", ItemDrop.ItemData.ItemType.Material, 999, 0f),
            Item("Amber", ItemDrop.ItemData.ItemType.Material, 20, .1f, 5), Item("Ruby", ItemDrop.ItemData.ItemType.Material, 20, .1f, 20),
            Food("Raspberry", 7, 20, 1), Food("Dandelion", 10, 0, 1), Food("CookedMeat", 30, 10, 2),
            Item("Hammer", ItemDrop.ItemData.ItemType.Tool, 1, 2f), Item("Hoe", ItemDrop.ItemData.ItemType.Tool, 1, 2f),
            Item("Cultivator", ItemDrop.ItemData.ItemType.Tool, 1, 2f),
        };
        Active(new GameObject("_ZNet"), g => g.AddComponent<ZNet>());
        // The database is filled before Pieces runs below, because Pieces reads item prefabs back
        // through ObjectDB.instance for costs, fuel, tool tables and the hoe recipe. Active sets
        // m_items and the effects before the component's Awake.
        Active(new GameObject("_ObjectDB"), g => { var db = g.AddComponent<ObjectDB>(); db.m_items = items; db.m_StatusEffects = StatusEffects(); });
        // The initializer runs in order, so the Player prefab exists under Prefabs before
        // Tombstone looks it up by name.
        var scenePrefabs = new List<GameObject>(items) { PlayerPrefab(), Tombstone() };
        scenePrefabs.AddRange(Pieces());
        // Build instantiates the player through GetPrefab on this list. The tower is not in it and
        // is reached through the asset registry instead.
        Active(new GameObject("_ZNetScene"), g => g.AddComponent<ZNetScene>().m_prefabs = scenePrefabs);
        var tower = new GameObject("Mistlands_GuardTower1_new");
        tower.transform.SetParent(Prefabs.transform);
        // The tower is registered under an AssetID made from 1 and the stable hash of its name.
        // The zone location below holds a soft reference to that same ID.
        var asset = new SoftReferenceableAssets.AssetID(1, (ulong)tower.name.GetStableHashCode());
        SoftReferenceableAssets.AssetID.Registry[asset] = tower;
        // Active lets the location be added before ZoneSystem's Awake. The entry places the tower
        // in the Mistlands biome with m_quantity 100.
        Active(new GameObject("_ZoneSystem"), g => g.AddComponent<ZoneSystem>().m_locations.Add(new ZoneSystem.ZoneLocation
            { m_name = tower.name, m_prefabName = tower.name, m_prefab = new(asset), m_biome = Heightmap.Biome.Mistlands, m_quantity = 100 }));
        // These components get no fields set beforehand, so they are added to active objects
        // directly, without Active.
        new GameObject("_Game").AddComponent<Game>();
        new GameObject("_EnvMan").AddComponent<EnvMan>();
        new GameObject("_Pathfinding").AddComponent<Pathfinding>();
        new GameObject("_Console").AddComponent<Console>();
        new GameObject("_Hud").AddComponent<Hud>();
        var gui = new GameObject("_GUI").AddComponent<Canvas>().gameObject;
        // Each UI component is added by type onto the one canvas object.
        foreach (var ui in new[] { typeof(InventoryGui), typeof(Minimap), typeof(UnifiedPopup), typeof(MessageHud), typeof(TextInput) }) gui.AddComponent(ui);
        // Unity's Camera.main looks for an enabled camera tagged MainCamera, so the tag is set
        // together with the name.
        var camera = new GameObject("Main Camera") { tag = "MainCamera" };
        camera.AddComponent<Camera>();
        camera.AddComponent<GameCamera>();
        if (spawn == default) spawn = new Vector3(0f, 0f, 0f);
        // Only the height is replaced with the generated ground. For example, a spawn of (10, 0,
        // 20) keeps x 10 and z 20 and takes the terrain height there.
        spawn.y = WorldGenerator.instance.GetHeight(spawn.x, spawn.z);
        // The copy is created at the scene root, not under the inactive Prefabs root, so it is
        // active and its components wake.
        Player = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), spawn, Quaternion.identity).GetComponent<Player>();
        // The player is given ID 1 and the name Survivor, then made the local player, before it is
        // returned and kept in Player.
        Player.SetPlayerID(1, "Survivor");
        Player.SetLocalPlayer();
        return Player;
    }

    /// <summary>Adds components while the object is inactive, so their Awake sees the fields set.</summary>
    static void Active(GameObject go, System.Action<GameObject> setup)
    {
        // A new GameObject starts active, and Unity calls Awake during AddComponent on active
        // objects. Deactivating first defers Awake until the object is turned back on after setup.
        go.SetActive(false);
        setup(go);
        go.SetActive(true);
    }

    /// <summary>
    /// Every prefab hangs under the inactive Prefabs root and carries a ZNetView. The piece and
    /// tombstone helpers read it back with GetComponent.
    /// </summary>
    static GameObject Prefab(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(Prefabs.transform);
        go.AddComponent<ZNetView>();
        return go;
    }

    /// <summary>
    /// The display token is "$item_" plus the lower-cased name, so LeatherScraps becomes
    /// $item_leatherscraps. The item's drop prefab points back at its own prefab.
    /// </summary>
    static GameObject Item(string name, ItemDrop.ItemData.ItemType type, int stack, float weight, int value = 0)
    {
        var go = Prefab(name);
        go.layer = LayerMask.NameToLayer("item");
        go.AddComponent<Rigidbody>();
        go.AddComponent<BoxCollider>().size = new Vector3(.4f, .4f, .4f);
        var drop = go.AddComponent<ItemDrop>();
        var shared = drop.m_itemData.m_shared;
        shared.m_name = "$item_" + name.ToLowerInvariant();
        shared.m_itemType = type;
        shared.m_maxStackSize = stack;
        shared.m_weight = weight;
        shared.m_value = value;
        drop.m_itemData.m_dropPrefab = go;
        return go;
    }

    /// <summary>
    /// Food is a consumable Item with stack 20 and weight 0.1, whose shared data then gets the food
    /// values and a burn time of 1200.
    /// </summary>
    static GameObject Food(string name, float health, float stamina, float regen)
    {
        var go = Item(name, ItemDrop.ItemData.ItemType.Consumable, 20, .1f);
        var shared = go.GetComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_food = health;
        shared.m_foodStamina = stamina;
        shared.m_foodRegen = regen;
        shared.m_foodBurnTime = 1200f;
        return go;
    }

    /// <summary>The game's building pieces that the plug-in looks up by name.</summary>
    static IEnumerable<GameObject> Pieces()
    {
        // Makes a persistent building piece with a box collider, WearNTear and a cost list. Each
        // (item, amount) pair becomes a requirement on that item's ItemDrop, so ("Stone", 6) asks
        // for six Stone.
        GameObject Build(string name, string label, Vector3 size, params (string item, int amount)[] cost)
        {
            var go = Prefab(name);
            go.layer = LayerMask.NameToLayer("piece");
            go.GetComponent<ZNetView>().m_persistent = true;
            go.AddComponent<BoxCollider>().size = size;
            var piece = go.AddComponent<Piece>();
            piece.m_name = label;
            piece.m_resources = System.Array.ConvertAll(cost, c => new global::Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab(c.item).GetComponent<ItemDrop>(), m_amount = c.amount });
            go.AddComponent<WearNTear>();
            return go;
        }
        // Adds a component of type T, runs the optional setup on it and returns the GameObject, so
        // the call can sit inside the piece arrays.
        GameObject With<T>(GameObject go, System.Action<T> setup = null) where T : Component
        {
            var component = go.AddComponent<T>();
            setup?.Invoke(component);
            return go;
        }
        // Makes an empty child at a local offset. SetParent with false keeps the offset relative
        // to the parent rather than in world space.
        Transform Point(GameObject go, Vector3 at)
        {
            var point = new GameObject("point").transform;
            point.SetParent(go.transform, false);
            point.localPosition = at;
            return point;
        }
        // A fire burns wood and warms a heat area around it.
        void Fire(Fireplace fire)
        {
            fire.m_fuelItem = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>();
            // The EffectArea goes on a separate child point at the fire's origin, not on the fire
            // object itself.
            Point(fire.gameObject, Vector3.zero).gameObject.AddComponent<EffectArea>().m_type = EffectArea.Type.Heat;
        }
        // Bed and chair are made first because their setup lambdas need the object in order to
        // place a child point half a unit above it.
        var bed = Build("bed", "$piece_bed", new Vector3(1f, .5f, 2f), ("Wood", 8));
        var chair = Build("piece_chair", "$piece_chair", new Vector3(.6f, 1f, .6f), ("Wood", 2));
        // These pieces and the walls below share the hammer's table, and both lists are also
        // returned for the scene prefab list.
        var pieces = new[]
        {
            Build("wood_floor", "$piece_woodfloor", new Vector3(2f, .2f, 2f), ("Wood", 2)),
            Build("wood_pole", "$piece_woodpole", new Vector3(.2f, 2f, .2f), ("Wood", 1)),
            Build("wood_beam", "$piece_woodbeam", new Vector3(2f, .2f, .2f), ("Wood", 2)),
            Build("wood_roof", "$piece_woodroof", new Vector3(2f, .2f, 2f), ("Wood", 2)),
            Build("wood_stair", "$piece_woodstair", new Vector3(1f, 2f, 2f), ("Wood", 2)),
            Build("blackmarble_2x2x2", "$piece_blackmarble", new Vector3(2f, 2f, 2f), ("Stone", 6)),
            With<Door>(Build("piece_dvergr_wood_door", "$piece_dvergr_wood_door", new Vector3(2f, 3f, .2f), ("Wood", 6))),
            With<Bed>(bed, b => b.m_spawnPoint = Point(bed, Vector3.up * .5f)),
            With<Chair>(chair, c => c.m_attachPoint = Point(chair, Vector3.up * .5f)),
            With<Container>(Build("piece_chest_wood", "$piece_chestwood", new Vector3(1f, 1f, .6f), ("Wood", 10)), c => c.m_name = "$piece_chestwood"),
            With<Fireplace>(Build("piece_groundtorch_wood", "$piece_groundtorchwood", new Vector3(.3f, 1.5f, .3f), ("Wood", 2), ("Resin", 2)), Fire),
            With<CraftingStation>(Build("piece_workbench", "$piece_workbench", new Vector3(2f, 1f, 1f), ("Wood", 10)), s => s.m_name = "$piece_workbench"),
        };
        // Terrain pieces are ground pieces named "$piece_" plus the prefab name, for example
        // $piece_mud_road. They carry TerrainOp settings but no collider, cost or persistence
        // flag.
        GameObject Terrain(string name, TerrainOp.Settings settings)
        {
            var go = Prefab(name);
            var piece = go.AddComponent<Piece>();
            (piece.m_name, piece.m_groundPiece) = ("$piece_" + name, true);
            go.AddComponent<TerrainOp>().m_settings = settings;
            return go;
        }
        // Creates a table prefab named after the tool, such as HoePieceTable, and fills it. It
        // returns the table from the assignment that stores it as that tool item's build pieces.
        PieceTable Table(string tool, params GameObject[] offered)
        {
            var table = Prefab(tool + "PieceTable").AddComponent<PieceTable>();
            table.m_pieces.AddRange(offered);
            return ObjectDB.instance.GetItemPrefab(tool).GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;
        }
        // The repair entry is a bare Piece without collider or cost. Prepend puts it first in the
        // hammer's list, ahead of the pieces and walls.
        var repair = Prefab("piece_repair").AddComponent<Piece>();
        (repair.m_name, repair.m_repairPiece, repair.m_canRotate) = ("$piece_repair", true, false);
        var wall = Build("woodwall", "$piece_woodwall", new Vector3(2f, 2f, .2f), ("Wood", 2));
        var parts = new[]
        {
            wall, Build("wood_gate", "$piece_woodgate", new Vector3(2f, 2f, .2f), ("Wood", 6)),
            Build("wood_pole2", "$piece_woodpole2", new Vector3(.2f, 2f, .2f), ("Wood", 2)),
            Build("wood_wall_roof", "$piece_woodwallroof", new Vector3(2f, 1f, .2f), ("Wood", 2)),
            Build("wood_wall_half", "$piece_woodwallhalf", new Vector3(2f, 1f, .2f), ("Wood", 1)),
            Build("wood_wall_quarter", "$piece_woodwallquarter", new Vector3(1f, 1f, .2f), ("Wood", 1)),
            With<Fireplace>(Build("fire_pit", "$piece_firepit", new Vector3(1f, .3f, 1f), ("Stone", 5), ("Wood", 2)), Fire),
        };
        Table("Hammer", pieces.Concat(parts).Prepend(repair.gameObject).ToArray());
        // The hoe recipe asks for 5 Wood and 2 Stone at the workbench. Single throws unless
        // exactly one piece is named piece_workbench.
        var hoe = ScriptableObject.CreateInstance<Recipe>();
        (hoe.name, hoe.m_item, hoe.m_craftingStation) = ("Recipe_Hoe", ObjectDB.instance.GetItemPrefab("Hoe").GetComponent<ItemDrop>(), pieces.Single(p => p.name == "piece_workbench").GetComponent<CraftingStation>());
        hoe.m_resources = new[] { new global::Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>(), m_amount = 5 }, new global::Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab("Stone").GetComponent<ItemDrop>(), m_amount = 2 } };
        ObjectDB.instance.m_recipes.Add(hoe);
        // Hoe entries: mud_road levels, raise lifts by 1 without painting cleared ground, and path
        // keeps default settings. The cultivator gets only cultivate.
        Table("Hoe", Terrain("mud_road", new() { m_level = true }), Terrain("raise", new() { m_raise = true, m_raiseDelta = 1f, m_paintCleared = false }),
            Terrain("path", new()));
        Table("Cultivator", Terrain("cultivate", new()));
        // Only hammer pieces and walls go back to the caller. Terrain pieces, the repair entry and
        // the tables stay under Prefabs but out of ZNetScene's list.
        return pieces.Concat(parts);
    }

    /// <summary>The rest and weather effects the game's object database holds.</summary>
    static List<StatusEffect> StatusEffects() => new[] { "Rested", "Resting", "Cold", "Freezing", "Wet", "Shelter", "CampFire" }.Select(name =>
    {
        // Rested gets SE_Rested and every other name gets SE_Stats. Each keeps its name plus a
        // token such as $se_cold_name for Cold.
        StatusEffect effect = name == "Rested" ? ScriptableObject.CreateInstance<SE_Rested>() : ScriptableObject.CreateInstance<SE_Stats>();
        (effect.name, effect.m_name) = (name, "$se_" + name.ToLowerInvariant() + "_name");
        return effect;
    }).ToList();

    /// <summary>
    /// The capsule, centered 0.9 up with height 1.8, spans from the feet at 0 to 1.8. The visual
    /// child holds an Animator with a blocking bool and a three-vertex skinned mesh rooted at Hips,
    /// one unit up.
    /// </summary>
    static GameObject PlayerPrefab()
    {
        var go = Prefab("Player");
        go.layer = LayerMask.NameToLayer("character");
        go.AddComponent<Rigidbody>();
        var body = go.AddComponent<CapsuleCollider>();
        body.center = new Vector3(0f, .9f, 0f);
        body.height = 1.8f;
        body.radius = .4f;
        var visual = new GameObject("Visual");
        visual.transform.SetParent(go.transform, false);
        visual.AddComponent<Animator>().AddParameter("blocking", AnimatorControllerParameterType.Bool);
        var hips = new GameObject("Hips");
        hips.transform.SetParent(visual.transform, false);
        hips.transform.localPosition = new Vector3(0f, 1f, 0f);
        var skin = new GameObject("body").AddComponent<SkinnedMeshRenderer>();
        skin.transform.SetParent(visual.transform, false);
        (skin.rootBone, skin.sharedMesh) = (hips.transform, new Mesh { vertices = new[] { Vector3.zero, Vector3.up * 1.8f, Vector3.right * .4f } });
        go.AddComponent<VisEquipment>();
        go.AddComponent<Skills>();
        var player = go.AddComponent<Player>();
        player.m_name = "Survivor";
        // The fists are a separate prefab under Prefabs and are not in the scene prefab list.
        player.m_unarmedWeapon = Unarmed();
        go.AddComponent<PlayerController>();
        return go;
    }

    /// <summary>The bare fists a humanoid fights with when it holds no weapon.</summary>
    static ItemDrop Unarmed()
    {
        // Unarmed deals 6 blunt within 2.5 units for 6 stamina. With the Attack stub's skill
        // discount the cost falls to 6 × (1 − 0.33) = 4.02 at full skill.
        var fists = Prefab("PlayerUnarmed").AddComponent<ItemDrop>();
        var shared = fists.m_itemData.m_shared;
        (shared.m_name, shared.m_itemType, shared.m_skillType) = ("Unarmed", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Unarmed);
        shared.m_damages.m_blunt = 6f;
        shared.m_attack = new Attack { m_attackAnimation = "punch", m_attackRange = 2.5f, m_attackStamina = 6f };
        return fists;
    }

    /// <summary>The grave the player's prefab leaves on death with the carried items.</summary>
    static GameObject Tombstone()
    {
        // This must run after PlayerPrefab, because it finds the direct child named Player under
        // Prefabs. It links the grave as that player's m_tombstone and returns the grave from the
        // assignment.
        var go = Prefab("Player_tombstone");
        go.GetComponent<ZNetView>().m_persistent = true;
        go.AddComponent<BoxCollider>().size = new Vector3(.6f, 1f, .3f);
        go.AddComponent<Container>().m_name = "$piece_tombstone";
        go.AddComponent<TombStone>();
        return Prefabs.transform.Find("Player").GetComponent<Player>().m_tombstone = go;
    }
}
