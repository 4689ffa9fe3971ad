/*
 * Creates a bandage item by cloning an existing material prefab, registers it with the object
 * database and the network scene, and adds a recipe using one dandelion and one raspberry. A
 * Harmony postfix on ObjectDB.Awake calls Register each time the database wakes. The clone lives
 * under an inactive root that survives scene loads, so later calls reuse it. When the database
 * already holds the item, only the scene registration is repeated.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimSquad
{
    public static class Bandages
    {
        /// <summary>
        /// Other code counts bandages in inventories by this name, so it must stay the same as the
        /// m_name assigned below.
        /// </summary>
        public const string ItemName = "Bandagem";
        /// <summary>
        /// Kept inactive so the cloned prefab under it never runs in the world, and kept alive
        /// across scene loads.
        /// </summary>
        private static GameObject root;
        private static GameObject prefab;

        public static void Register(ObjectDB db)
        {
            // Returns early until the scene exists and both recipe ingredients are loaded, since
            // the code below needs them.
            if (!ZNetScene.instance || !db
                || !db.GetItemPrefab("Raspberry") || !db.GetItemPrefab("Dandelion")) return;
            // Prevents a second copy from being added to a database that already has the item.
            GameObject existing = db.GetItemPrefab("VS_Bandage");
            if (existing)
            {
                RegisterScene(existing);
                return;
            }
            GameObject source = db.GetItemPrefab("LinenThread") ?? db.GetItemPrefab("LeatherScraps");
            if (!source)
            {
                return;
            }
            if (!root)
            {
                root = new GameObject("VS_MedicalPrefabs");
                root.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(root);
            }
            if (!prefab)
            {
                prefab = UnityEngine.Object.Instantiate(source, root.transform);
                prefab.name = "VS_Bandage";
                ItemDrop drop = prefab.GetComponent<ItemDrop>();
                // Every public instance field of the source shared data is copied into a new
                // SharedData, so the name, weight and stack edits below apply only to the bandage.
                ItemDrop.ItemData.SharedData original = drop.m_itemData.m_shared;
                drop.m_itemData = drop.m_itemData.Clone();
                ItemDrop.ItemData.SharedData data = new ItemDrop.ItemData.SharedData();
                foreach (FieldInfo field in typeof(ItemDrop.ItemData.SharedData).GetFields(BindingFlags.Instance | BindingFlags.Public))
                {
                    field.SetValue(data, field.GetValue(original));
                }
                drop.m_itemData.m_shared = data;
                data.m_name = ItemName;
                data.m_description = "Estanca o sangramento e estabiliza cortes de um membro por aplicação. Selecione um aliado e use Curar no menu de contexto.";
                data.m_weight = 0.1f;
                data.m_maxStackSize = 20;
                data.m_itemType = ItemDrop.ItemData.ItemType.Material;
                // Points the drop prefab at the clone, so dropped stacks spawn as bandages.
                drop.m_itemData.m_dropPrefab = prefab;
            }
            // UpdateRegisters is private and is called through reflection, so lookups by name
            // include the new item.
            db.m_items.Add(prefab);
            AccessTools.Method(typeof(ObjectDB), "UpdateRegisters").Invoke(db, null);
            RegisterScene(prefab);
            // Builds a fresh recipe each time execution reaches this point, giving one bandage per
            // craft at station level 1.
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "VS_BandageRecipe";
            recipe.m_item = prefab.GetComponent<ItemDrop>();
            recipe.m_amount = 1;
            recipe.m_enabled = true;
            recipe.m_minStationLevel = 1;
            recipe.m_resources = new[]
            {
                new Piece.Requirement { m_resItem = db.GetItemPrefab("Dandelion").GetComponent<ItemDrop>(), m_amount = 1, m_recover = true },
                new Piece.Requirement { m_resItem = db.GetItemPrefab("Raspberry").GetComponent<ItemDrop>(), m_amount = 1, m_recover = true },
            };
            db.m_recipes.Add(recipe);
        }

        /// <summary>
        /// Writes the prefab into the scene's private name-hash table, replacing any entry with the
        /// same hash. It also adds the prefab to the prefab list once, so the scene can resolve it
        /// by name.
        /// </summary>
        private static void RegisterScene(GameObject item)
        {
            if (AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs")
                    .GetValue(ZNetScene.instance) is System.Collections.Generic.Dictionary<int, GameObject> dict)
            {
                dict[item.name.GetStableHashCode()] = item;
            }
            if (!ZNetScene.instance.m_prefabs.Contains(item))
            {
                ZNetScene.instance.m_prefabs.Add(item);
            }
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class MedicalRecipes
    {
        private static void Postfix(ObjectDB __instance)
        {
            Bandages.Register(__instance);
        }
    }

}
