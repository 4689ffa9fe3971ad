/*
 * Loads the squad's remote areas only when they are ready, and lets recruited agents stand in for
 * the player there. RegionReadiness checks that a point has loaded terrain colliders and that the
 * objects around its zone are instantiated, caching each zone's answer for 0.2 seconds.
 * RemoteSimulation counts living recruits as player presence for map exploration, network
 * ownership and range checks. For a spawner, the SquadSpawnTables prefix calls Prepare and then
 * Run. While Run holds Current, the FindBaseSpawnPoint and InPlayerRange prefixes route to
 * SpawnPoint and InRange, which pick points around the Anchors agents.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimSquad
{
    public static class RegionLoadPolicy
    {
        /// <summary>
        /// Both readiness flags must hold and at least one frame must have passed since creation:
        /// created on frame 10, frame 10 gives false and frame 11 gives true.
        /// </summary>
        public static bool Release(bool terrain, bool objects, int createdFrame, int frame)
        {
            return terrain && objects && frame > createdFrame;
        }

        public static bool RecoverBelow(float y, float ground)
        {
            // Uses a 3-unit margin, so with ground 0, y = -3 stays put and y = -3.5 triggers
            // recovery.
            return y < ground - 3f;
        }

        public static bool MaySpawn(bool zone, bool mesh, bool map)
        {
            return zone && mesh && map;
        }
    }

    public static class RegionReadiness
    {
        /// <summary>
        /// Keyed by zone; each entry keeps a readiness answer until its Until time.
        /// </summary>
        static readonly Dictionary<Vector2s, State> checkedAreas = new Dictionary<Vector2s, State>();
        /// <summary>
        /// Reused scratch buffers that avoid allocating on every check.
        /// </summary>
        static readonly List<ZDO> objects = new List<ZDO>();
        static readonly List<Vector2s> expired = new List<Vector2s>();
        static readonly SimulationDistance neighborhood = new SimulationDistance(1, 0, false);
        /// <summary>
        /// Unscaled time of the next sweep of stale cache entries.
        /// </summary>
        static float nextPrune;

        sealed class State
        {
            public bool Ready;
            public float Until;
        }

        public static void Clear()
        {
            checkedAreas.Clear();
            objects.Clear();
            expired.Clear();
            nextPrune = 0f;
        }

        public static bool Terrain(Vector3 point)
        {
            // A point in an unloaded zone is never ready.
            if (!ZoneSystem.instance || !ZoneSystem.instance.IsZoneLoaded(ZoneSystem.GetZone(point))) return false;
            // Interior points are checked with a downward raycast instead of the heightmap. The
            // ray starts 1 unit above the point, reaches 8 units down and ignores triggers; any
            // hit on the listed solid layers counts as ground.
            if (Character.InInterior(point))
                return Physics.Raycast(point + Vector3.up, Vector3.down, 8f,
                    LayerMask.GetMask("Default", "static_solid", "piece", "terrain"), QueryTriggerInteraction.Ignore);

            Heightmap map = Heightmap.FindHeightmap(point);
            if (!map) return false;
            MeshCollider collider = map.GetComponent<MeshCollider>();
            // A heightmap alone is not enough: its MeshCollider must exist, be enabled and have a
            // mesh, or there is nothing to stand on.
            return collider && collider.enabled && collider.sharedMesh;
        }

        // The zone and its neighbouring sectors must have every known object instantiated.
        public static bool Area(Vector3 point)
        {
            // Terrain is checked first, so an unloaded zone fails before any object scan.
            if (!Terrain(point) || !ZNetScene.instance || ZDOMan.instance == null) return false;
            // Interior points skip the object scan once their floor is confirmed.
            if (Character.InInterior(point)) return true;
            // Every 5 seconds, entries more than 10 seconds past their Until time are dropped.
            // Keys go into a separate list first, because removing from a Dictionary while
            // enumerating it throws.
            if (Time.unscaledTime >= nextPrune)
            {
                nextPrune = Time.unscaledTime + 5f;
                expired.Clear();
                foreach (KeyValuePair<Vector2s, State> item in checkedAreas)
                {
                    if (Time.unscaledTime > item.Value.Until + 10f) expired.Add(item.Key);
                }
                foreach (Vector2s key in expired) checkedAreas.Remove(key);
                expired.Clear();
            }

            Vector2s zone = ZoneSystem.GetZone(point);
            State state;
            // A fresh cached answer is returned without rescanning; after 0.2 seconds the zone is
            // scanned again.
            if (checkedAreas.TryGetValue(zone, out state) && Time.unscaledTime < state.Until)
                return state.Ready;

            bool ready = true;
            objects.Clear();
            ZDOMan.instance.FindSectorObjects(zone, neighborhood, objects);
            foreach (ZDO z in objects)
            {
                // Invalid objects, or those whose prefab the scene does not know, can never appear
                // and are ignored. Objects that already have an instance pass. Any other object
                // means the area is still loading.
                if (z == null || !z.IsValid() || !ZNetScene.instance.GetPrefab(z.GetPrefab()) ||
                    ZNetScene.instance.HaveInstance(z)) continue;
                ready = false;
                break;
            }
            // TryGetValue may have returned a stale entry; it is reused rather than replaced.
            if (state == null) { state = new State(); checkedAreas[zone] = state; }
            state.Ready = ready;
            state.Until = Time.unscaledTime + 0.2f;
            // Emptied so the buffer does not hold on to ZDO references between calls.
            objects.Clear();
            return ready;
        }
    }

    public static class RemoteSimulation
    {
        /// <summary>
        /// Private Minimap members reached by reflection; ExploreMap depends on both resolving.
        /// </summary>
        static readonly System.Reflection.MethodInfo Explore = AccessTools.Method(typeof(Minimap), "Explore",
            new[] { typeof(Vector3), typeof(float) });
        static readonly System.Reflection.FieldInfo ExploreRadius = AccessTools.Field(typeof(Minimap), "m_exploreRadius");
        /// <summary>
        /// Game-time throttle for ExploreMap.
        /// </summary>
        static float nextExplore;

        public static bool Enabled =>
            Plugin.Ready && Plugin.Instance && Plugin.Instance.KeepSquadAreas.Value;

        public static bool NearRecruit(Vector3 point, float range)
        {
            // Comparing squared distances avoids a square root. The test is strict, so an agent
            // exactly at range does not count.
            float rangeSqr = range * range;
            foreach (SquadAgent agent in SquadAgent.All)
            {
                if (!agent || !agent.Recruited || agent.Body.IsDead()) continue;
                if ((agent.transform.position - point).sqrMagnitude < rangeSqr) return true;
            }
            return false;
        }

        public static void ExploreMap()
        {
            // Runs at most every 2 seconds of Time.time, and not at all during a tactical pause.
            if (!Enabled || !Minimap.instance || TacticalPause.Active || Time.time < nextExplore) return;
            nextExplore = Time.time + 2f;
            // Uses the minimap's own explore radius, so each recruit reveals the same area the
            // player would.
            float radius = (float)ExploreRadius.GetValue(Minimap.instance);
            foreach (SquadAgent agent in SquadAgent.All)
            {
                if (!agent || !agent.Recruited || agent.Body.IsDead()) continue;
                Explore.Invoke(Minimap.instance, new object[] { agent.transform.position, radius });
            }
        }

        public static void Own(Component target)
        {
            if (!Enabled || !target) return;
            ZNetView view = target.GetComponentInParent<ZNetView>();
            // Ownership is claimed only for a valid view inside the squad streaming area that this
            // client does not already own.
            if (!view || !view.IsValid() || !SquadStreaming.Contains(target.transform.position) || view.IsOwner()) return;
            view.ClaimOwnership();
        }
    }

    [HarmonyPatch(typeof(ClutterSystem), "UpdateGrass")]
    internal static class SquadVisibleGrass
    {
        /// <summary>
        /// While strategic, UpdateGrass receives the plugin's ViewFocus as its third argument in
        /// place of the game's value.
        /// </summary>
        static void Prefix(ref Vector3 __2) { if (Plugin.Ready && Plugin.Strategic) __2 = Plugin.Instance.ViewFocus; }
    }

    public static class RemoteSpawning
    {
        sealed class Retry
        {
            /// <summary>
            /// Before Next, Run reports the pass as handled without retrying, which also suppresses
            /// the native pass.
            /// </summary>
            public float Next;          // unscaled time
            /// <summary>
            /// Warnings for this spawner are muted until this time.
            /// </summary>
            public float LogAfter;
            public int Failures;
        }

        /// <summary>
        /// Living, unheld recruits inside the current spawner's zone; only filled during Run.
        /// </summary>
        public static readonly List<Character> Anchors = new List<Character>();
        /// <summary>
        /// The spawner whose pass Run is driving; the spawn patches redirect only while it is set.
        /// </summary>
        public static SpawnSystem Current;
        static readonly System.Reflection.FieldInfo Lists = AccessTools.Field(typeof(SpawnSystem), "m_spawnLists");
        static readonly System.Reflection.FieldInfo Map = AccessTools.Field(typeof(SpawnSystem), "m_heightmap");
        static readonly System.Reflection.FieldInfo NearPlayers = AccessTools.Field(typeof(SpawnSystem), "m_tempNearPlayers");
        static readonly System.Reflection.MethodInfo UpdateList = AccessTools.Method(typeof(SpawnSystem), "UpdateSpawnList");
        static readonly System.Reflection.MethodInfo Inside = AccessTools.Method(typeof(SpawnSystem), "InsideZone");
        static readonly System.Reflection.MethodInfo Good = AccessTools.Method(typeof(SpawnSystem), "IsSpawnPointGood");
        /// <summary>
        /// Backoff state per spawner after a failed pass; a successful pass removes the entry.
        /// </summary>
        static readonly Dictionary<SpawnSystem, Retry> retries = new Dictionary<SpawnSystem, Retry>();
        static readonly List<SpawnSystem> expiredRetries = new List<SpawnSystem>();
        static float nextPrune;

        public static void Reset()
        {
            Current = null;
            Anchors.Clear();
            retries.Clear();
            expiredRetries.Clear();
            nextPrune = 0f;
        }

        // Returning false mirrors an incomplete neighbourhood: native sampling never touches absent terrain.
        public static bool Prepare(SpawnSystem spawner)
        {
            // Outside single player the native spawner runs untouched.
            if (!Plugin.Instance || !ZNet.instance || !ZNet.IsSinglePlayer) return true;
            bool terrain = RegionReadiness.Terrain(spawner.transform.position);
            Heightmap map = Heightmap.FindHeightmap(spawner.transform.position);
            bool biomes = map && map.m_cornerAltBiomes != null;
            // Spawning needs a loaded zone, a ready terrain collider and a heightmap with its
            // corner biome data.
            if (!RegionLoadPolicy.MaySpawn(ZoneSystem.instance && ZoneSystem.instance.IsZoneLoaded(spawner.transform.position), terrain, biomes))
                return false;
            // Points the spawner at the heightmap currently found at its position when its stored
            // one differs.
            if ((Map.GetValue(spawner) as Heightmap) != map) Map.SetValue(spawner, map);
            return true;
        }

        // False defers to the native spawner. True means this spawner's pass was run around the squad instead.
        public static bool Run(SpawnSystem spawner)
        {
            // A non-null Current means a pass is already running, so nested calls fall back to
            // native.
            if (!RemoteSimulation.Enabled || TacticalPause.Active || Current || !Player.m_localPlayer) return false;
            // Destroyed spawners must not stay in the retry table forever.
            if (Time.unscaledTime >= nextPrune)
            {
                nextPrune = Time.unscaledTime + 5f;
                expiredRetries.Clear();
                foreach (KeyValuePair<SpawnSystem, Retry> item in retries)
                {
                    if (!item.Key) expiredRetries.Add(item.Key);
                }
                foreach (SpawnSystem key in expiredRetries) retries.Remove(key);
                expiredRetries.Clear();
            }
            ZNetView view = spawner.GetComponent<ZNetView>();
            if (!view || !view.IsValid() || !view.IsOwner()) return false;
            // When the local player stands inside the spawner's zone, the native pass already
            // covers it.
            if ((bool)Inside.Invoke(spawner, new object[] { Player.m_localPlayer.transform.position, 0f })) return false;

            Retry retry;
            // Still inside the backoff window: true keeps the native pass from running as well.
            if (retries.TryGetValue(spawner, out retry) && Time.unscaledTime < retry.Next) return true;
            Anchors.Clear();
            foreach (SquadAgent agent in SquadAgent.All)
            {
                // Held agents are excluded, so no spawn is centred on an area still loading.
                if (!agent || !agent.Recruited || agent.Body.IsDead() || RegionLoadingGuard.Holding(agent.Body)) continue;
                if ((bool)Inside.Invoke(spawner, new object[] { agent.transform.position, 0f })) Anchors.Add(agent.Body);
            }
            if (Anchors.Count == 0) return false;

            Current = spawner;
            // The spawner's shared nearby-players list is copied and cleared so the pass does not
            // use the real players. The finally block puts it back.
            List<Player> near = NearPlayers.GetValue(null) as List<Player>;
            List<Player> savedNear = near != null ? new List<Player>(near) : null;
            try
            {
                near?.Clear();
                DateTime time = ZNet.instance.GetTime();
                var lists = Lists.GetValue(spawner) as List<SpawnSystemList>;
                if (lists != null)
                    foreach (SpawnSystemList list in lists)
                        if (list && list.m_spawners != null) UpdateList.Invoke(spawner, new object[] { list.m_spawners, time, false, "b_" });

                Heightmap map = Map.GetValue(spawner) as Heightmap;
                if (map)
                    for (int i = 0; i < map.m_cornerAltBiomes.Count; i++)
                        if (map.m_cornerAltBiomes[i] != null && map.m_cornerAltBiomes[i].m_spawn != null &&
                            map.m_cornerAltBiomes[i].m_spawn.Count > 0)
                            UpdateList.Invoke(spawner, new object[] { map.m_cornerAltBiomes[i].m_spawn, time, false, "m" + i });
                retries.Remove(spawner);
            }
            catch (Exception e)
            {
                if (!retries.TryGetValue(spawner, out retry)) { retry = new Retry(); retries[spawner] = retry; }
                retry.Failures++;
                // Backoff doubles from 5 seconds and is capped at 60: failures 1 to 5 give 5, 10,
                // 20, 40 and 60 seconds, since 80 is capped.
                retry.Next = Time.unscaledTime + Mathf.Min(60f, 5f * Mathf.Pow(2f, Mathf.Min(4, retry.Failures - 1)));
                if (Time.unscaledTime >= retry.LogAfter)
                {
                    // Repeated failures log at most once every 30 seconds per spawner.
                    retry.LogAfter = Time.unscaledTime + 30f;
                    Exception cause = e as System.Reflection.TargetInvocationException;
                    // Reflection wraps errors in TargetInvocationException, so the inner exception
                    // is reported when there is one.
                    cause = cause?.InnerException ?? e;
                    Plugin.Instance?.SpawnLoadWarning(spawner, cause);
                }
            }
            finally
            {
                // Current, Anchors and the players list are restored even if the pass threw, so
                // later native calls behave normally.
                Current = null;
                Anchors.Clear();
                if (near != null)
                {
                    near.Clear();
                    if (savedNear != null) near.AddRange(savedNear);
                }
            }
            // True even after a failure, so the native pass stays suppressed this time.
            return true;
        }

        public static bool SpawnPoint(SpawnSystem spawner, SpawnSystem.SpawnData data,
            out Vector3 point, out Player player)
        {
            // The reported player is the local player, since agents are not Player objects.
            point = Vector3.zero; player = Player.m_localPlayer;
            if (Anchors.Count == 0) return false;
            // A radius of zero or less falls back to 40 to 80 units.
            float minimum = data.m_spawnRadiusMin > 0f ? data.m_spawnRadiusMin : 40f;
            float maximum = data.m_spawnRadiusMax > 0f ? data.m_spawnRadiusMax : 80f;
            for (int attempt = 0; attempt < 20; attempt++)
            {
                // Takes a random anchor, a random heading and a distance in [minimum, maximum),
                // giving up after 20 tries.
                Vector3 candidate = Anchors[UnityEngine.Random.Range(0, Anchors.Count)].transform.position +
                    Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward * UnityEngine.Random.Range(minimum, maximum);
                if (!RegionReadiness.Terrain(candidate)) continue;
                object[] args = { data, candidate };
                if (!(bool)Good.Invoke(spawner, args)) continue;
                // Read from the argument array, where reflection returns a by-ref parameter's
                // updated value.
                point = (Vector3)args[1];
                return true;
            }
            return false;
        }

        public static bool InRange(Vector3 point, float min, float max)
        {
            // Any anchor closer than min rejects the point; otherwise at least one anchor must be
            // within max. With min 30 and max 80, anchors at 20 and 60 give false, anchors at 40
            // and 100 give true, and no anchors give false.
            bool inside = false;
            foreach (Character anchor in Anchors)
            {
                float distance = Utils.DistanceXZ(anchor.transform.position, point);
                if (distance < min) return false;
                if (distance < max) inside = true;
            }
            return inside;
        }
    }

    [HarmonyPatch(typeof(SpawnSystem), "UpdateSpawning")]
    internal static class SquadSpawnTables
    {
        /// <summary>
        /// The native update runs only when Prepare allows it and Run did not handle the pass
        /// itself.
        /// </summary>
        static bool Prefix(SpawnSystem __instance) { return RemoteSpawning.Prepare(__instance) && !RemoteSpawning.Run(__instance); }
    }

    [HarmonyPatch(typeof(SpawnSystem), "FindBaseSpawnPoint")]
    internal static class SquadSpawnPoint
    {
        static bool Prefix(SpawnSystem __instance, SpawnSystem.SpawnData __0, ref Vector3 __2, ref Player __3, ref bool __result)
        {
            // Only calls made by the spawner that Run is driving are redirected; all others run
            // natively.
            if (RemoteSpawning.Current != __instance) return true;
            __result = RemoteSpawning.SpawnPoint(__instance, __0, out __2, out __3);
            return false;
        }
    }

    [HarmonyPatch(typeof(SpawnSystem), "InPlayerRange")]
    internal static class SquadSpawnRange
    {
        static bool Prefix(Vector3 __1, float __2, float __3, ref bool __result)
        {
            if (!RemoteSpawning.Current) return true;
            __result = RemoteSpawning.InRange(__1, __2, __3);
            return false;
        }
    }

    [HarmonyPatch(typeof(SpawnSystem), "IsPlayerTooClose")]
    internal static class SquadSpawnSpacing
    {
        static void Postfix(Vector3 __1, float __2, ref bool __result)
        {
            // Recruits also count as too close, so nothing spawns right on top of the squad.
            if (!__result && RemoteSimulation.Enabled && RemoteSimulation.NearRecruit(__1, __2)) __result = true;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.IsPlayerInRange), new[] { typeof(Vector3), typeof(float) })]
    internal static class SquadNearbyPresence
    {
        static void Postfix(Vector3 __0, float __1, ref bool __result)
        {
            // Living recruits within range count as player presence for anything that asks.
            if (!__result && RemoteSimulation.Enabled) __result = RemoteSimulation.NearRecruit(__0, __1);
        }
    }
}
