/*
 * Flattens and clears a square patch of ground for a base. Prepare builds one hidden
 * level-and-paint TerrainOp template per whole-metre radius, registers it in ObjectDB, and
 * instantiates it at the point with terrain ops force-enabled for the moment. It then destroys
 * trees, logs and bushes whose origin lies inside the square and resets grass. Any exception is
 * reported through error and the restoration log instead of being thrown.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimSquad
{
    public static class BaseTerrain
    {
        private static GameObject root;
        /// <summary>
        /// Keyed by radius rounded up to whole metres. The dictionary is cleared when root is
        /// recreated, because the templates were children of the old root.
        /// </summary>
        private static readonly Dictionary<int, TerrainOp> templates = new Dictionary<int, TerrainOp>();

        public static bool Prepare(Vector3 point, float radius, out string error)
        {
            error = "";
            try
            {
                int meters = Mathf.CeilToInt(radius);
                if (!root)
                {
                    root = new GameObject("VS_BaseTerrainTemplates");
                    root.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(root);
                    templates.Clear();
                }
                // The !template test also catches an entry whose object has been destroyed.
                if (!templates.TryGetValue(meters, out TerrainOp template) || !template)
                {
                    GameObject clone = new GameObject("VS_BaseGround_" + meters);
                    clone.transform.SetParent(root.transform, false);
                    template = clone.AddComponent<TerrainOp>();
                    template.m_settings = new TerrainOp.Settings
                    {
                        m_level = true, m_levelRadius = meters, m_levelOffset = 0f,
                        m_square = true, m_raise = false, m_smooth = false,
                        m_paintCleared = true, m_paintRadius = meters,
                        m_halfOffset = false, m_rotation = false,
                    };
                    // An empty effect list, so placing the operation plays no effects.
                    template.m_onPlacedEffect = new EffectList { m_effectPrefabs = Array.Empty<EffectList.EffectData>() };
                    templates[meters] = template;
                }
                ObjectDB db = ObjectDB.instance;
                if (!db)
                {
                    error = "Catálogo de terreno não carregado.";
                    return false;
                }
                // The private hash table is filled through reflection, keyed by the template
                // name's stable hash, so lookups by hash find this template.
                if (!db.m_terrainOps.Contains(template)) db.m_terrainOps.Add(template);
                ((Dictionary<int, TerrainOp>)AccessTools.Field(typeof(ObjectDB), "m_terrainOpsByHash").GetValue(db))
                    [template.name.GetStableHashCode()] = template;
                // The global disable flag is saved and restored in finally, so a failing
                // Instantiate cannot leave it changed.
                bool forced = TerrainOp.m_forceDisableTerrainOps;
                try
                {
                    TerrainOp.m_forceDisableTerrainOps = false;
                    UnityEngine.Object.Instantiate(template.gameObject, point, Quaternion.identity);
                }
                finally
                {
                    TerrainOp.m_forceDisableTerrainOps = forced;
                }
                HashSet<ZNetView> destroyed = new HashSet<ZNetView>();
                // The box is centred 12 m above the point with half extents of radius, 30 and
                // radius, so it reaches from 18 m below to 42 m above. The destroyed set keeps an
                // object with several colliders from being handled twice.
                foreach (Collider hit in Physics.OverlapBox(point + Vector3.up * 12f,
                    new Vector3(radius, 30f, radius)))
                {
                    ZNetView view = hit.GetComponentInParent<ZNetView>();
                    if (!view || !view.IsValid() || !destroyed.Add(view)) continue;
                    Vector3 p = view.transform.position;
                    // A collider can reach into the box while its object's origin lies outside it,
                    // so the origin is tested against the square again.
                    if (Mathf.Abs(p.x - point.x) > radius || Mathf.Abs(p.z - point.z) > radius) continue;
                    if (!view.GetComponent<TreeBase>() && !view.GetComponent<TreeLog>()
                        && !view.name.StartsWith("Bush", StringComparison.OrdinalIgnoreCase)) continue;
                    // When another peer owns the object, ownership is claimed before it is
                    // destroyed through the scene.
                    if (!view.IsOwner()) view.ClaimOwnership();
                    ZNetScene.instance.Destroy(view.gameObject);
                }
                // Grass is reset over a radius 2 m wider than the cleared square.
                ClutterSystem.instance?.ResetGrass(point, radius + 2f);
                return true;
            }
            catch (Exception exception)
            {
                error = "Preparação do terreno: " + exception.Message;
                Plugin.Instance?.RestorationLog(error, true);
                return false;
            }
        }
    }
}
