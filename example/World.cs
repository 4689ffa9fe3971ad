// The host's part of the start: a single-player world built through the game stand-in, and the
// plug-in loaded the way the loader does.
using System.Collections.Generic;
using UnityEngine;
using ValheimSquad;

namespace Rentevex.Example;

public static class World
{
    public static GameObject Prefabs;
    public static Plugin Plugin;
    public static Player Player;

    /// <summary>The loader's part: a GameObject with Plugin added, so Awake binds the config and patches.</summary>
    public static Plugin LoadPlugin() => Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();

    /// <summary>The game's part: ZNet in single player, scene prefabs, object database, zones, camera and the local player.</summary>
    public static Player Build(Vector3 spawn = default)
    {
        Prefabs = new GameObject("_Prefabs");
        Prefabs.SetActive(false);
        var items = new List<GameObject>
        {
            Item("Wood", ItemDrop.ItemData.ItemType.Material, 50, 2f), Item("Stone", ItemDrop.ItemData.ItemType.Material, 50, 2f),
            Item("Resin", ItemDrop.ItemData.ItemType.Material, 50, .3f), Item("LeatherScraps", ItemDrop.ItemData.ItemType.Material, 50, .5f),
            Item("LinenThread", ItemDrop.ItemData.ItemType.Material, 50, .2f), Item("Coins", ItemDrop.ItemData.ItemType.Material, 999, 0f),
            Item("Amber", ItemDrop.ItemData.ItemType.Material, 20, .1f), Item("Ruby", ItemDrop.ItemData.ItemType.Material, 20, .1f),
            Food("Raspberry", 7, 20, 1), Food("Dandelion", 10, 0, 1), Food("CookedMeat", 30, 10, 2),
            Item("Hammer", ItemDrop.ItemData.ItemType.Tool, 1, 2f),
        };
        Active(new GameObject("_ZNet"), g => g.AddComponent<ZNet>());
        Active(new GameObject("_ObjectDB"), g => g.AddComponent<ObjectDB>().m_items = items);
        var scenePrefabs = new List<GameObject>(items) { PlayerPrefab() };
        scenePrefabs.AddRange(Pieces());
        Active(new GameObject("_ZNetScene"), g => g.AddComponent<ZNetScene>().m_prefabs = scenePrefabs);
        new GameObject("_ZoneSystem").AddComponent<ZoneSystem>();
        new GameObject("_Game").AddComponent<Game>();
        new GameObject("_EnvMan").AddComponent<EnvMan>();
        new GameObject("_Console").AddComponent<Console>();
        new GameObject("_GUI").AddComponent<InventoryGui>().gameObject.AddComponent<Minimap>().gameObject.AddComponent<UnifiedPopup>();
        var camera = new GameObject("Main Camera") { tag = "MainCamera" };
        camera.AddComponent<Camera>();
        camera.AddComponent<GameCamera>();
        if (spawn == default) spawn = new Vector3(0f, 0f, 0f);
        spawn.y = WorldGenerator.instance.GetHeight(spawn.x, spawn.z);
        Player = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), spawn, Quaternion.identity).GetComponent<Player>();
        Player.SetPlayerID(1, "Survivor");
        Player.SetLocalPlayer();
        return Player;
    }

    /// <summary>Adds components while the object is inactive, so their Awake sees the fields set.</summary>
    static void Active(GameObject go, System.Action<GameObject> setup)
    {
        go.SetActive(false);
        setup(go);
        go.SetActive(true);
    }

    static GameObject Prefab(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(Prefabs.transform);
        go.AddComponent<ZNetView>();
        return go;
    }

    static GameObject Item(string name, ItemDrop.ItemData.ItemType type, int stack, float weight)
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
        drop.m_itemData.m_dropPrefab = go;
        return go;
    }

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
        GameObject With<T>(GameObject go, System.Action<T> setup = null) where T : Component
        {
            setup?.Invoke(go.AddComponent<T>());
            return go;
        }
        Transform Point(GameObject go, Vector3 at)
        {
            var point = new GameObject("point").transform;
            point.SetParent(go.transform, false);
            point.localPosition = at;
            return point;
        }
        var bed = Build("bed", "$piece_bed", new Vector3(1f, .5f, 2f), ("Wood", 8));
        var chair = Build("piece_chair", "$piece_chair", new Vector3(.6f, 1f, .6f), ("Wood", 2));
        return new[]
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
            With<Fireplace>(Build("piece_groundtorch_wood", "$piece_groundtorchwood", new Vector3(.3f, 1.5f, .3f), ("Wood", 2), ("Resin", 2))),
            With<CraftingStation>(Build("piece_workbench", "$piece_workbench", new Vector3(2f, 1f, 1f), ("Wood", 10)), s => s.m_name = "$piece_workbench"),
        };
    }

    static GameObject PlayerPrefab()
    {
        var go = Prefab("Player");
        go.layer = LayerMask.NameToLayer("character");
        go.AddComponent<Rigidbody>();
        var body = go.AddComponent<CapsuleCollider>();
        body.center = new Vector3(0f, .9f, 0f);
        body.height = 1.8f;
        body.radius = .4f;
        go.AddComponent<VisEquipment>();
        go.AddComponent<Skills>();
        go.AddComponent<Player>().m_name = "Survivor";
        go.AddComponent<PlayerController>();
        return go;
    }
}
