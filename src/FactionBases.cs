/*
 * Keeps faction-held bases in a single-player world. Each base is a Site record serialized as JSON
 * onto a persistent registry ZDO and mirrored by one global key. The static site dictionary is
 * rebuilt by a frame-sliced coroutine whenever the ZoneSystem instance changes. Tick runs every
 * five seconds and does several jobs: it discards unfinished builds and populates sites one step
 * per call. It also stamps a site as defeated when no free resident lives, hands old sites to a
 * new faction after a delay, and starts construction at pending native locations near the player
 * or squad. Only one construction runs at a time, and starts and removals are refused while
 * recovery is running.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Newtonsoft.Json;
using UnityEngine;
using Debug = System.Diagnostics.Debug;

namespace ValheimSquad {
    public static class FactionBases {
        /// <summary>
        /// Per-base record stored as JSON. Fields marked JsonIgnore are runtime-only and start from
        /// defaults after every restore. The Pieces, Furniture, Residents, Prisoners and Registry
        /// strings are ZDOID texts that TryId parses.
        /// </summary>
        public sealed class Site {
            public string Id;
            public string Model;
            [JsonIgnore] public Vector3 Center;
            /// <summary>
            /// Vector3 is not written directly, so Center travels as a three-float array. The
            /// setter ignores null or wrong-length arrays, which leaves Center at its current
            /// value.
            /// </summary>
            public float[] Position { get => new[] { Center.x, Center.y, Center.z }; set { if (value != null && value.Length == 3) Center = new Vector3(value[0], value[1], value[2]); } }
            public float Yaw;
            public float Radius;
            public int Faction;
            public int Biome;
            /// <summary>
            /// Incremented by each BeginOccupation. Residents and filled chests are tagged with it,
            /// so spawning, restoring and loot only count the current generation.
            /// </summary>
            public int Generation;
            /// <summary>
            /// Target defender count rolled in BeginOccupation. Spawned counts residents created so
            /// far, including the merchant, and PrisonersSpawned counts cell beds already handled.
            /// </summary>
            public int Defenders;
            public int Spawned;
            public int PrisonersSpawned;
            public bool Ready;
            public bool Populated;
            public bool Merchant;
            public bool Test;
            /// <summary>
            /// Zero means the site is not defeated. Otherwise it holds the HumanReputation.Now
            /// value from when the last free resident fell or left.
            /// </summary>
            public long DefeatedAt;
            /// <summary>
            /// Id of the ZDO that carries the JSON. RestoreWorld resets it to whichever ZDO
            /// actually holds the record.
            /// </summary>
            public string Registry;
            /// <summary>
            /// Global key currently written for this site. It is not serialized and is matched
            /// again from the active keys on restore.
            /// </summary>
            [JsonIgnore] public string SavedKey;
            /// <summary>
            /// Time.time until which FurnitureCache is returned without being rebuilt.
            /// </summary>
            [JsonIgnore] public float FurnitureRefresh;
            public List<string> Pieces = new List<string>();
            public List<string> Furniture = new List<string>();
            public List<string> Residents = new List<string>();
            public List<string> Prisoners = new List<string>();
            [JsonIgnore] public readonly List<GameObject> FurnitureCache = new List<GameObject>();
        }
        /// <summary>
        /// Every global key starts with this prefix so RestoreWorld can filter them. The full key
        /// is Prefix + Id + "_" + Registry with ':' replaced by '_'. For example, id "ab" with
        /// registry "123:4" gives "vs_fbase_v1_ab_123_4".
        /// </summary>
        const string Prefix = "vs_fbase_v1_";
        /// <summary>
        /// No base may be placed within this horizontal distance of the world origin. The same
        /// value is also the lower bound of the spacing setting.
        /// </summary>
        internal const float CenterProtection = 150f;
        static GameObject registryRoot, registryPrefab;
        static ZNetScene registryScene;
        /// <summary>
        /// Keyed by Site.Id. Load clears it and RestoreWorld refills it.
        /// </summary>
        static readonly Dictionary<string, Site> sites = new Dictionary<string, Site>();
        /// <summary>
        /// Maps a location name plus zone to the Time.time before which that location is not tried
        /// again. Each attempt sets a 120 s delay.
        /// </summary>
        static readonly Dictionary<string, float> retries = new Dictionary<string, float>();
        /// <summary>
        /// world is the ZoneSystem the sites belong to, and a mismatch with ZoneSystem.instance
        /// triggers Load. next throttles Tick. constructing blocks a second placement. recovering
        /// stays true from Load until RestoreWorld finishes.
        /// </summary>
        static ZoneSystem world; static float next; static bool constructing, recovering;
        static ConfigEntry<bool> enabled; static ConfigEntry<float> spacing, reoccupy;
        static ConfigEntry<int> minResidents, maxResidents, towerMerchant, fortMerchant;

        /// <summary>
        /// Builds a hidden, inactive template carrying a persistent ZNetView once per session. It
        /// then injects that template into the scene's private named-prefab table through
        /// reflection, so instantiating it yields a networked ZDO. This only happens in single
        /// player, and is repeated for each new scene instance.
        /// </summary>
        public static void RegisterRegistry(ZNetScene scene) {
            // O armazenamento do prefab é estático; atualizar cada scene evita UID nulo depois
            // que o mundo é reiniciado na mesma sessão.
            if (!scene || !ZNet.IsSinglePlayer || registryScene == scene) return;
            // The root stays inactive so the template never acts in the world, and
            // DontDestroyOnLoad keeps it alive across scene loads.
            if (!registryRoot) {
                registryRoot = new GameObject("VS_BaseRegistryTemplates");
                registryRoot.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(registryRoot);
                registryPrefab = new GameObject("VS_BaseRegistry");
                registryPrefab.transform.SetParent(registryRoot.transform, false);
                registryPrefab.AddComponent<ZNetView>().m_persistent = true;
            }
            var prefabs = (Dictionary<int, GameObject>)HarmonyLib.AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(scene);
            // The template is stored under the stable hash of its name, the same key used when the
            // prefab is looked up by hash.
            prefabs[registryPrefab.name.GetStableHashCode()] = registryPrefab;
            // Cliente/servidor listam os prefabs na mesma ordem base+adicionados.
            if (!scene.m_prefabs.Contains(registryPrefab)) scene.m_prefabs.Add(registryPrefab);
            registryScene = scene;
        }

        /// <summary>
        /// Must run before Tick or Start, because enabled, reoccupy and the resident and merchant
        /// entries are used there without null checks. Only MinimumSpacing falls back when spacing
        /// is unset.
        /// </summary>
        public static void Configure(ConfigFile config) {
            enabled = config.Bind("Bases", "Ativadas", true, "Gera bases de facções em terreno elegível carregado pelo esquadrão.");
            spacing = config.Bind("Bases", "DistanciaMinima", CenterProtection,
                new ConfigDescription("Distância mínima entre bases, em metros; não representa uma base a cada intervalo.",
                new AcceptableValueRange<float>(CenterProtection, 3000f)));
            var revision = config.Bind("Bases", "DistribuicaoNativaRevisao", 0, "Migração interna da distribuição de bases.");
            // One-time migration. Below revision 2, a spacing of exactly 300 resets to 150, and so
            // does 700 when the revision is still 0. Revision 2 is then stored. For example,
            // revision 1 with spacing 700 keeps 700.
            if (revision.Value < 2) {
                if (Mathf.Abs(spacing.Value - 300f) < .1f || (revision.Value < 1 && Mathf.Abs(spacing.Value - 700f) < .1f))
                    spacing.Value = CenterProtection;
                revision.Value = 2;
            }
            NativeBaseLocations.Configure(config);
            reoccupy = config.Bind("Bases", "DiasReocupacao", 7f, new ConfigDescription("Dias de jogo depois da derrota; exige ausência do jogador e nenhuma construção dele na área.", new AcceptableValueRange<float>(1f, 100f)));
            minResidents = config.Bind("Bases", "MinimoMoradores", 5, new ConfigDescription("Defensores independentes das patrulhas.", new AcceptableValueRange<int>(1, 15)));
            maxResidents = config.Bind("Bases", "MaximoMoradores", 7, new ConfigDescription("Máximo de defensores; mercador e prisioneiros são adicionais.", new AcceptableValueRange<int>(1, 15)));
            towerMerchant = config.Bind("Bases", "MercadorTorrePorcentagem", 50, new ConfigDescription("Chance por ocupação; nunca para os Traidores do Corvo.", new AcceptableValueRange<int>(0, 100)));
            fortMerchant = config.Bind("Bases", "MercadorFortePorcentagem", 70, new ConfigDescription("Chance por ocupação; nunca para os Traidores do Corvo.", new AcceptableValueRange<int>(0, 100)));
        }
        /// <summary>
        /// True for ZDOs whose vs_base_home is non-empty. RestoreWorld blanks this value for
        /// residents of sites it could not rebuild.
        /// </summary>
        public static bool IsResident(ZDO data) => data != null && data.GetString("vs_base_home", "") != "";
        public static float MinimumSpacing => spacing?.Value ?? CenterProtection;
        public static Site Home(string id) => sites.TryGetValue(id, out var site) ? site : null;
        /// <summary>
        /// Resolves furniture ids to loaded GameObjects at most once per second, and leaves out
        /// unloaded ones. The returned list is the shared cache that is cleared on the next
        /// refresh, so callers should not hold it.
        /// </summary>
        public static List<GameObject> FurnitureOf(Site site) {
            if (Time.time < site.FurnitureRefresh) return site.FurnitureCache;
            site.FurnitureRefresh = Time.time + 1f;
            site.FurnitureCache.Clear();
            foreach (var id in site.Furniture) {
                var obj = Instance(id);
                if (obj) site.FurnitureCache.Add(obj);
            }
            return site.FurnitureCache;
        }

        /// <summary>
        /// Splits "uuid:generation" into a ZDOID; for example "123:4" becomes ZDOID(123, 4). Null,
        /// a wrong part count or non-numeric parts return false with ZDOID.None.
        /// </summary>
        public static bool TryId(string value, out ZDOID id) {
            id = ZDOID.None;
            var parts = (value ?? "").Split(':');
            if (parts.Length != 2 || !long.TryParse(parts[0], out var uuid) || !uint.TryParse(parts[1], out var generation)) return false;
            id = new ZDOID(uuid, generation); return true;
        }
        /// <summary>
        /// Data returns the ZDO even when its object is not loaded, while Instance only returns a
        /// loaded GameObject.
        /// </summary>
        public static ZDO Data(string id) => TryId(id, out var zid) ? ZDOMan.instance?.GetZDO(zid) : null;
        public static GameObject Instance(string id) => TryId(id, out var zid) && ZNetScene.instance ? ZNetScene.instance.FindInstance(zid) : null;
        /// <summary>
        /// Returns null for a missing object or an invalid view, which is why callers filter out
        /// null ids.
        /// </summary>
        static string Id(GameObject obj) { var view = obj ? obj.GetComponent<ZNetView>() : null; return view && view.IsValid() ? view.GetZDO().m_uid.ToString() : null; }

        /// <summary>
        /// Recreates the registry ZDO at Center if it is missing, writes the JSON, then keeps one
        /// global key per site. It throws if the new registry object gets no valid ZDO.
        /// </summary>
        static void Save(Site site) {
            if (string.IsNullOrEmpty(site.Registry) || Data(site.Registry) == null) {
                RegisterRegistry(ZNetScene.instance);
                var reg = UnityEngine.Object.Instantiate(registryPrefab, site.Center, Quaternion.identity);
                site.Registry = Id(reg);
                if (site.Registry == null) throw new InvalidOperationException("Registro de base não inicializou.");
            }
            var reference = Data(site.Registry);
            // Persistent keeps the registry ZDO in the world save even though nothing references
            // it in the scene.
            reference.Persistent = true;
            reference.Set("vs_base_record", JsonConvert.SerializeObject(site));
            var key = Prefix + site.Id + "_" + site.Registry.Replace(':', '_');
            // A key that is unchanged needs no work. Otherwise the new key is set before the old
            // one is removed, so the site is never without a key.
            if (site.SavedKey == key) return;
            world.SetGlobalKey(key);
            if (site.SavedKey != null) world.RemoveGlobalKey(site.SavedKey);
            site.SavedKey = key;
        }
        /// <summary>
        /// Resets all per-world state and delays the next Tick work by 2 s. The restore coroutine
        /// then starts, and Tick and Start return early until it clears recovering.
        /// </summary>
        static void Load() {
            sites.Clear(); retries.Clear(); constructing = false; next = Time.time + 2f;
            world = ZoneSystem.instance;
            recovering = true; Plugin.Instance.StartCoroutine(RestoreWorld(world));
        }

        /// <summary>
        /// Mixes the world UID, the coordinates and a salt into 32 bits. unchecked lets the
        /// multiplications wrap instead of throwing.
        /// </summary>
        static uint Hash(int x, int z, int salt = 0) {
            unchecked {
                uint v = (uint)(ZNet.instance.GetWorldUID() ^ x * 73856093L ^ z * 19349663L ^ salt);
                v = (v ^ (v >> 16)) * 0x7feb352du; v = (v ^ (v >> 15)) * 0x846ca68bu; return v ^ (v >> 16);
            }
        }
        /// <summary>
        /// Lazily yields the positions of the living local player and of each living recruited
        /// squad member.
        /// </summary>
        static IEnumerable<Vector3> Origins() {
            if (Player.m_localPlayer && !Player.m_localPlayer.IsDead()) yield return Player.m_localPlayer.transform.position;
            foreach (var mate in SquadAgent.All)
                if (mate && mate.Recruited && !mate.Body.IsDead()) yield return mate.transform.position;
        }
        /// <summary>
        /// True when no origin lies within distance on the horizontal plane. In strategic mode the
        /// camera focus must also be farther away than distance.
        /// </summary>
        static bool Absent(Site site, float distance) =>
            !Origins().Any(p => XZ(p, site.Center) < distance) && (!Plugin.Strategic || XZ(Plugin.Instance.ViewFocus, site.Center) > distance);
        /// <summary>
        /// Works on copies of the two structs, so zeroing y does not change the caller's vectors.
        /// </summary>
        static float XZ(Vector3 a, Vector3 b) { a.y = b.y = 0f; return Vector3.Distance(a, b); }
        /// <summary>
        /// Fails inside interiors, on unready terrain or in unloaded zones. It then casts down from
        /// 200 m above over 400 m against the terrain layer, so p.y = 30 probes from 230 to -170.
        /// The hit counts only if it is more than 1 m above water level.
        /// </summary>
        public static bool Surface(Vector3 p, out Vector3 ground) {
            ground = p;
            // A liberação nativa do mundo chega antes que todos os terrenos próximos existam.
            if (Character.InInterior(p) || !RegionReadiness.Terrain(p) || !ZoneSystem.instance.IsZoneLoaded(p)) return false;
            if (!Physics.Raycast(p + Vector3.up * 200f, Vector3.down, out var hit, 400f, LayerMask.GetMask("terrain"), QueryTriggerInteraction.Ignore)) return false;
            ground = hit.point; return ground.y > ZoneSystem.instance.m_waterLevel + 1f;
        }
        /// <summary>
        /// A point is protected near the origin, or within radius + max(35, exterior radius) of any
        /// location other than its own reservation. For example, radius 20 and exterior 10 block
        /// within 55 m. It is also protected if pieces, rocks or wards overlap it.
        /// </summary>
        static bool Protected(Vector3 p, float radius) {
            if (XZ(p, Vector3.zero) < CenterProtection) return true;
            foreach (var location in world.GetLocationList())
                if (!NativeBaseLocations.OwnReservation(location, p) &&
                    XZ(location.m_position, p) < radius + Mathf.Max(35f, location.m_location.m_exteriorRadius)) return true;
            // The box reaches 5 m beyond the radius horizontally and spans from 20 m below p to 40
            // m above it.
            foreach (var col in Physics.OverlapBox(p + Vector3.up * 10f, new Vector3(radius + 5f, 30f, radius + 5f))) {
                if (col.GetComponentInParent<Piece>() || col.GetComponentInParent<MineRock>() || col.GetComponentInParent<MineRock5>() || col.GetComponentInParent<PrivateArea>()) return true;
                // Pedras nativas usam um prefab runtime que pode não expor MineRock no mesmo collider.
                var natural = col.GetComponentInParent<ZNetView>();
                // Rocks are also matched by a network object name starting with "rock" or
                // "minerock".
                if (natural) { var name = natural.name.ToLowerInvariant(); if (name.StartsWith("rock") || name.StartsWith("minerock")) return true; }
            }
            return false;
        }
        /// <summary>
        /// Any player-placed piece within Radius + 10 m blocks reoccupation.
        /// </summary>
        static bool PlayerBuilt(Site site) {
            foreach (var col in Physics.OverlapSphere(site.Center, site.Radius + 10f, LayerMask.GetMask("piece"))) {
                var piece = col.GetComponentInParent<Piece>();
                if (piece && piece.IsPlacedByPlayer()) return true;
            }
            return false;
        }
        public static void Tick() {
            if (!Plugin.Ready || !ZoneSystem.instance || ZDOMan.instance == null || !Plugin.HumanPrefab) return;
            RegisterRegistry(ZNetScene.instance);
            // A world change calls Load, which starts recovery, so the next line returns until the
            // coroutine ends.
            if (world != ZoneSystem.instance) Load();
            if (recovering) return;
            if (enabled.Value) NativeBaseLocations.EnsureDistribution(world);
            // Nothing happens while the game is paused or a menu is open. After that, the loop
            // runs once every 5 s.
            if (Time.time < next || Time.timeScale <= 0f || Menu.IsVisible()) return;
            next = Time.time + 5f;

            foreach (var site in sites.Values.ToArray()) {
                // Sites without loaded, dry ground are skipped entirely this pass.
                if (!Surface(site.Center, out var ground)) continue;
                // A site that is not Ready is kept only while some construction is running.
                // Otherwise its pieces are destroyed, as objects if loaded or as bare ZDOs, and
                // the record is deleted.
                if (!site.Ready) { if (!constructing) {
                        foreach (var id in site.Pieces) { var obj = Instance(id); if (obj) ZNetScene.instance.Destroy(obj); else { var data = Data(id); if (data != null) ZDOMan.instance.DestroyZDO(data); } }
                        Delete(site); continue; } continue; }
                // Populating takes one step per Tick and then recheck after 0.3 s. The early
                // return makes every other site wait until this one is done.
                if (!site.Populated) { PopulateOne(site); next = Time.time + .3f; return; }
                // Defesa/construção são independentes dos patrulhadores; patrulha não mantém base ocupada.
                var alive = site.Residents.Any(id => { var data = Data(id); return data != null && data.GetFloat("health", 1f) > 0f && !data.GetBool("vs_recruited", false) && !PrisonerCustody.HeldData(data); });
                if (!alive) {
                    // The first pass without a living resident stamps the defeat time and saves
                    // it.
                    if (site.DefeatedAt == 0) { site.DefeatedAt = HumanReputation.Now; Save(site); }
                    // Reoccupation waits reoccupy × 1800 units of Now; the default 7 gives 12600.
                    // It also requires every origin to be at least 80 m away and no player-built
                    // piece in the area.
                    if (HumanReputation.Now - site.DefeatedAt < reoccupy.Value * 1800f || !Absent(site, 80f) || PlayerBuilt(site)) continue;
                    // At least half the model's parts must still exist as ZDOs; for example, 40
                    // parts need 20.
                    if (site.Pieces.Count(id => Data(id) != null) < RestoredBases.Models.First(m => m.Key == site.Model).Parts.Length * .5f) continue;
                    var faction = PickOther(site.Biome, site.Faction);
                    // PickOther returns 0 on failure. Faction ids 0 and 1 never take over a site.
                    if (faction != 0 && faction != 1) { BeginOccupation(site, faction); Save(site); }
                }
            }

            // New construction is attempted only when enabled and no other build is in progress.
            if (!enabled.Value || constructing) return;
            var origins = Origins().Where(p => !Character.InInterior(p)).ToArray();
            if (origins.Length == 0) return;
            // Pending locations are handled nearest first, measured to the closest origin.
            foreach (var location in NativeBaseLocations.Pending(world).OrderBy(l => origins.Min(p => XZ(p, l.m_position))).ToArray()) {
                var point = location.m_position;
                // A location must lie within 170 m of some origin while no origin, or strategic
                // focus, is within 65 m. So building happens in a band out of immediate view.
                if (!origins.Any(p => XZ(p, point) <= 170f)) continue;
                if (!Absent(new Site { Center = point }, 65f)) continue;
                var zone = ZoneSystem.GetZone(point);
                var retryKey = location.m_location.m_name + "_" + zone.ToString();
                if (retries.TryGetValue(retryKey, out var retry) && Time.time < retry) continue;
                // A location too close to an existing site is skipped for 120 s.
                if (sites.Values.Any(s => XZ(s.Center, point) < spacing.Value)) { retries[retryKey] = Time.time + 120f; continue; }
                if (!Surface(point, out point)) continue;
                var model = NativeBaseLocations.Model(location.m_location);
                var definition = RestoredBases.Models.First(m => m.Key == model);
                // The delay is set before the protection test, so a protected location also waits
                // 120 s before being checked again.
                retries[retryKey] = Time.time + 120f;
                if (Protected(point, definition.Radius)) continue;
                var biome = FactionSpawns.Biome(WorldGenerator.instance.GetBiome(point));
                if (biome < 0) continue;
                var faction = FactionSpawns.Pick(biome);
                if (faction == 0 || faction == 1) continue;
                var yaw = NativeBaseLocations.Yaw(point, definition.Radius);
                // The first successful start ends this Tick. A failed start is logged and the loop
                // moves on to the next location.
                if (Start(model, point, yaw, faction, false, out var message)) return;
                Plugin.Instance?.RestorationLog($"Local reservado de {model} em {point} adiado: {message}", false);
            }
        }
        /// <summary>
        /// Draws up to 30 times and returns the first faction id above 1 that differs from old. It
        /// returns 0 if none appears.
        /// </summary>
        static int PickOther(int biome, int old) { for (int i = 0; i < 30; i++) { var f = FactionSpawns.Pick(biome); if (f > 1 && f != old) return f; } return 0; }
        /// <summary>
        /// Hands a site to a faction and clears its population state so Tick repopulates it.
        /// Prisoners who are not enemies of the new faction are released first. The Generation bump
        /// makes older residents no longer count.
        /// </summary>
        static void BeginOccupation(Site site, int faction) {
            foreach (var id in site.Prisoners) {
                var obj = Instance(id);
                var agent = obj ? obj.GetComponent<Humanoid>() : null;
                if (agent && !FactionRules.Enemies(faction, HumanFactions.Id(agent))) PrisonerCustody.Release(agent, null, false);
            }
            site.Faction = faction; site.Generation++; site.DefeatedAt = 0; site.Populated = false; site.Spawned = 0; site.PrisonersSpawned = 0;
            site.Residents.Clear(); site.Prisoners.Clear();
            // The integer Range upper bound is exclusive, hence + 1. Mathf.Max keeps the minimum
            // when the maximum is set lower. Min 5 and max 7 gives 5 to 7, while min 5 and max 3
            // always gives 5.
            site.Defenders = UnityEngine.Random.Range(minResidents.Value, Mathf.Max(minResidents.Value, maxResidents.Value) + 1);
            // There is never a merchant for faction 4 or for "salao". "torre" uses the tower
            // percentage and any other model uses the fort one; 50 means Range(0,100) < 50, half
            // the time.
            site.Merchant = faction != 4 && site.Model != "salao" && UnityEngine.Random.Range(0, 100) < (site.Model == "torre" ? towerMerchant.Value : fortMerchant.Value);
            foreach (var id in site.Pieces) { var data = Data(id); if (data != null) data.Set("vs_base_faction", faction); }
        }

        /// <summary>
        /// Validates the request, then registers and saves a non-Ready site before placement. A
        /// later Tick deletes that record once no construction is running, if placement never
        /// completed. The first callback finishes the site on success or deletes it on failure.
        /// </summary>
        public static bool Start(string model, Vector3 point, float yaw, int faction, bool test, out string message) {
            // Calling this after a world change triggers Load, which sets recovering, so that call
            // returns false.
            message = ""; if (!world || world != ZoneSystem.instance) Load(); if (recovering) { message = "Aguarde a recuperação das bases do mundo terminar."; return false; }
            if (constructing) { message = "Aguarde a geração atual terminar."; return false; }
            var owningWorld = world;
            var definition = RestoredBases.Models.FirstOrDefault(m => m.Key == model);
            if (definition == null) { message = "Modelos: forte, torre, salao."; return false; }
            var biome = FactionSpawns.Biome(WorldGenerator.instance.GetBiome(point));
            if (biome < 0) { message = "Escolha um bioma terrestre."; return false; }
            if (model == "salao" && biome == 6) { message = "O salão não aparece nas Ashlands."; return false; }
            // Test placements skip the protection check.
            if (!test && Protected(point, definition.Radius)) { message = "Área protegida ou ocupada."; return false; }
            var site = new Site { Id = Guid.NewGuid().ToString("N"), Model = model, Center = point, Yaw = yaw, Radius = definition.Radius, Biome = biome, Test = test };
            BeginOccupation(site, faction); sites.Add(site.Id, site); Save(site); constructing = true;
            // The second lambda stores whatever objects it receives as the piece list and saves.
            // This keeps the record current during the build.
            bool started = RestoredBases.TryPlace(model, point, Quaternion.Euler(0, yaw, 0), out message, true, site.Id,
                (objects, ok) => {
                // The flag is cleared on both success and failure, even when the world has
                // changed.
                constructing = false;
                // Carregar outro mundo durante a montagem previne leitura de bases/recompensas cruzadas.
                if (world != owningWorld) return;
                if (!ok) { Delete(site); return; }
                // The center is recomputed from the first placed object, minus the rotated offset
                // of the first part without AlignToFloor; OrderBy puts those parts first. With
                // offset (0,0,5), yaw 90 and the object at (105,30,200), the center is
                // (100,30,200).
                site.Center = objects.Count > 0 ? objects[0].transform.position - Quaternion.Euler(0, yaw, 0) * definition.Parts.OrderBy(p => p.AlignToFloor ? 1 : 0).First().Position : point;
                site.Pieces = objects.Select(Id).Where(id => id != null).ToList();
                site.Ready = true;
                if (!site.Test) NativeBaseLocations.MarkPlaced(site.Center);
                // Furniture covers beds, chairs, prison beds and containers. It is the list later
                // used for prisoner cells and loot.
                site.Furniture = objects.Where(o => o.GetComponent<Bed>() || o.GetComponent<Chair>() || o.GetComponent<PrisonBed>() || o.GetComponent<Container>()).Select(Id).ToList();
                foreach (var obj in objects) obj.GetComponent<ZNetView>().GetZDO().Set("vs_base_faction", faction);
                Save(site); Plugin.Instance?.RestorationLog($"Base ocupável criada: {model} • {HumanFactions.Names[faction]}", false);
            },
                objects => { site.Pieces = objects.Select(Id).Where(id => id != null).ToList(); Save(site); });
            // A false return from TryPlace undoes the registration made above.
            if (!started) { constructing = false; Delete(site); }
            return started;
        }
        /// <summary>
        /// Tries 16 points on a ring at Radius + 2 m around the center, at angle Yaw + slot × 67 +
        /// attempt × 23 degrees. Slot 2 on attempt 1 gives Yaw + 157. Points need ground, a capsule
        /// free of pieces and static solids, and optionally no living character within 1.5 m (2.25
        /// is 1.5²). NaN in x signals failure.
        /// </summary>
        static Vector3 SpawnPoint(Site site, int slot, bool avoidCharacters = false) {
            for (int attempt = 0; attempt < 16; attempt++) {
                if (!Surface(site.Center + Quaternion.Euler(0, site.Yaw + (slot * 67 + attempt * 23), 0) * Vector3.forward * (site.Radius + 2f), out var ground))
                    continue;
                if (Physics.CheckCapsule(ground + Vector3.up * .5f, ground + Vector3.up * 1.5f, .35f, LayerMask.GetMask("piece", "static_solid"))) continue;
                var point = ground + Vector3.up * .2f;
                if (avoidCharacters && Character.GetAllCharacters().Any(c => c && !c.IsDead() && (c.transform.position - point).sqrMagnitude < 2.25f)) continue;
                return point;
            }
            return new Vector3(float.NaN, 0, 0);
        }
        public static bool RecoveryPoint(Site site, int slot, out Vector3 point) {
            point = SpawnPoint(site, slot, true); return !float.IsNaN(point.x);
        }
        /// <summary>
        /// Tags the ZDO with home, generation and merchant flag before Initialize. It passes a
        /// hostile flag when reputation is −30 or lower. The world group name includes the
        /// generation, so each occupation forms its own group.
        /// </summary>
        static SquadAgent Spawn(Site site, int faction, int slot, bool merchant = false) {
            var point = SpawnPoint(site, slot); if (float.IsNaN(point.x)) return null;
            var mate = UnityEngine.Object.Instantiate(Plugin.HumanPrefab, point, Quaternion.Euler(0, site.Yaw, 0)).GetComponent<SquadAgent>();
            var data = mate.GetComponent<ZNetView>().GetZDO(); data.Set("vs_base_home", site.Id); data.Set("vs_base_generation", site.Generation); data.Set("vs_base_merchant", merchant);
            mate.Initialize(HumanFactions.Reputation(faction) <= -30, faction, site.Biome, FactionSpawns.Tier(faction, site.Biome), slot);
            if (merchant) data.Set("vs_patrol_role", 4); mate.AssignWorldGroup("base_" + site.Id + "_" + site.Generation, slot, site.Center); return mate;
        }
        /// <summary>
        /// Takes one step per call, saving after each. Residents come first, then one prisoner per
        /// loaded cell bed, then chest loot, and finally Populated is set. Progress therefore
        /// survives a reload.
        /// </summary>
        static void PopulateOne(Site site) {
            int requiredResidents = site.Defenders + (site.Merchant ? 1 : 0);
            if (site.Spawned < requiredResidents) {
                // The merchant takes the slot right after the defenders. With 5 defenders plus a
                // merchant, slots 0–4 are defenders and slot 5 is the merchant.
                bool merchant = site.Merchant && site.Spawned == site.Defenders;
                var mate = Spawn(site, site.Faction, site.Spawned, merchant);
                // When no spawn point is found, nothing is counted, so the same slot is tried on a
                // later Tick.
                if (!mate) return;
                site.Residents.Add(Id(mate.gameObject)); site.Spawned++; Save(site); return;
            }
            // Only loaded prison beds that also carry a WoodenCell count. PrisonersSpawned indexes
            // into this list.
            var beds = site.Furniture.Select(Instance).Where(o => o && o.GetComponent<WoodenCell>()).Select(o => o.GetComponent<PrisonBed>()).ToArray();
            if (site.PrisonersSpawned < beds.Length) {
                var bed = beds[site.PrisonersSpawned];
                // Reconstrução pode sobrepor a cela de um prisioneiro vivo; a cama é a fonte da verdade.
                if (!bed.Occupied) {
                    // Candidates are faction ids 1–12 that are not minor and are enemies of the
                    // site's faction. If there are none, the bed is skipped but still counted.
                    var choices = Enumerable.Range(1, 12).Where(f => !FactionRules.Minor(f) && FactionRules.Enemies(site.Faction, f)).ToArray();
                    if (choices.Length > 0) {
                        // Prisoners use slots from 20 upward, giving ring angles separate from the
                        // resident slots.
                        var prisoner = Spawn(site, choices[UnityEngine.Random.Range(0, choices.Length)], 20 + site.PrisonersSpawned);
                        if (!prisoner) return;
                        var agentView = prisoner.GetComponent<ZNetView>(); var bedView = bed.GetComponent<ZNetView>();
                        // Prisoner and bed are linked both ways. The prisoner stores the bed's
                        // ZDOID, its token and the custody flags, and the bed stores the
                        // prisoner's ZDOID.
                        var prisonData = agentView.GetZDO(); prisonData.Set("vs_base_prisoner", true); prisonData.Set("vs_prison_anchor", bedView.GetZDO().m_uid);
                        prisonData.Set("vs_prison_token", bed.Token()); prisonData.Set("vs_prison_detached", false); prisonData.Set("vs_npc_custody", true);
                        bedView.GetZDO().Set("vs_prisoner", prisonData.m_uid);
                        prisoner.Body.GetInventory().RemoveAll(); prisoner.PersistInventory();
                        BodyHealth.Of(prisoner.Body).PlaceInCell(bed.GetComponent<WoodenCell>().Inside, bed.transform.rotation);
                        site.Prisoners.Add(Id(prisoner.gameObject));
                    }
                }
                // The counter advances even when the bed was occupied or no faction qualified, so
                // each bed is visited once per generation.
                site.PrisonersSpawned++; Save(site); return;
            }
            // Each loaded container is filled once per generation, tracked by vs_loot_generation.
            // Unloaded containers are passed over, and this step is not repeated after Populated
            // is set.
            foreach (var id in site.Furniture) {
                var obj = Instance(id); var box = obj ? obj.GetComponent<Container>() : null; if (!box) continue;
                var boxData = obj.GetComponent<ZNetView>().GetZDO();
                if (boxData.GetInt("vs_loot_generation", 0) == site.Generation) continue;
                // Coins are 35–80 plus 20 per biome index, so biome 2 gives 75–120. Amber is 1–3,
                // and Ruby 1–2 only from biome index 2 up.
                var inventory = box.GetInventory(); Add(inventory, "Coins", 35 + UnityEngine.Random.Range(0, 46) + site.Biome * 20);
                Add(inventory, "Amber", UnityEngine.Random.Range(1, 4)); if (site.Biome >= 2) Add(inventory, "Ruby", UnityEngine.Random.Range(1, 3));
                // The container's private Save is invoked by reflection so the added items are
                // written to its ZDO.
                HarmonyLib.AccessTools.Method(typeof(Container), "Save").Invoke(box, null);
                boxData.Set("vs_loot_generation", site.Generation);
            }
            site.Populated = true; Save(site); Plugin.Instance?.RestorationLog($"Base ocupada: {HumanFactions.Names[site.Faction]} • {site.Defenders} defensores{(site.Merchant ? " + mercador" : "")} • {site.Model}", false);
        }
        /// <summary>
        /// All-or-nothing add. The whole count is first placed into a copy made by round-tripping
        /// the inventory through a ZPackage, and the real inventory is touched only if everything
        /// fits. Stacks are split at the maximum stack size; 120 with a maximum of 50 goes in as
        /// 50, 50 and 20. Unknown names or counts of zero or less return false.
        /// </summary>
        internal static bool Add(Inventory inventory, string name, int count) {
            var prefab = ObjectDB.instance.GetItemPrefab(name); if (!prefab || count <= 0) return false;
            var template = prefab.GetComponent<ItemDrop>().m_itemData;
            var simulated = new Inventory("", null, inventory.GetWidth(), inventory.GetHeight());
            var pkg = new ZPackage(); inventory.Save(pkg); simulated.Load(new ZPackage(pkg.GetArray()));
            for (int left = count; left > 0;) {
                var item = template.Clone(); item.m_dropPrefab = prefab; var stack = Mathf.Min(left, item.m_shared.m_maxStackSize); item.m_stack = stack;
                if (!simulated.AddItem(item)) return false; left -= stack;
            }
            for (int left = count; left > 0;) {
                var item = template.Clone(); item.m_dropPrefab = prefab; var stack = Mathf.Min(left, item.m_shared.m_maxStackSize); item.m_stack = stack;
                if (!inventory.AddItem(item)) return false; left -= stack;
            }
            return true;
        }
        /// <summary>
        /// Applies only to player-side actors and to targets tagged with a known site id in
        /// vs_faction_base. Every free, unheld member of that site's faction who witnesses the act
        /// reacts, and the first one becomes the guard who voices the penalty.
        /// </summary>
        public static void Crime(Humanoid actor, GameObject target, int penalty) {
            if (!HumanFactions.PlayerSide(actor) || !target) return;
            var view = target.GetComponent<ZNetView>();
            if (!view || !view.IsValid()) return;
            var home = Home(view.GetZDO().GetString("vs_faction_base", ""));
            if (home == null) return;
            Character guard = null;
            // Crimes fora da base continuam pessoais; vizinhos da mesma facção não gritam por outro crime.
            foreach (var mate in SquadAgent.All)
                if (mate && !mate.Recruited && mate.FactionId == home.Faction && !PrisonerCustody.Held(mate.Body) && HumanReputation.SeesAsWitness(mate, actor)) {
                    if (!guard) guard = mate.Body;
                    HumanReputation.WitnessReaction(mate, actor);
                }
            if (!guard) return;
            // The penalty applies at most once per 120 units of Now for each object and kind.
            // Penalty 5 uses the theft timer, and any other penalty uses the release timer.
            var data = view.GetZDO(); var key = penalty == 5 ? "vs_base_theft_until" : "vs_base_release_until"; if (data.GetLong(key, 0) > HumanReputation.Now) return;
            data.Set(key, HumanReputation.Now + 120);
            HumanFactions.Change(home.Faction, -penalty, guard, penalty == 5 ? "Ladrão!" : "Estão soltando o prisioneiro! Peguem o intruso!");
        }
        /// <summary>
        /// Lists every site with its model, faction, kind and center, followed by the
        /// native-location summary.
        /// </summary>
        public static string Summary() => $"{sites.Count} base(s) construídas: {sites.Values.Count(s => !s.Test)} naturais, {sites.Values.Count(s => s.Test)} de teste." +
            string.Concat(sites.Values.Select(s => "\n" + s.Model + " • " + HumanFactions.Names[s.Faction] + " • " + (s.Test ? "teste" : "natural") + " • " + s.Center)) +
            NativeBaseLocations.Summary();
        /// <summary>
        /// Picks the site nearest to the point within 60 m horizontally. It destroys its residents,
        /// prisoners and pieces, skipping recruited characters, then deletes the record.
        /// </summary>
        public static string RemoveTest(Vector3 point) {
            if (recovering) return "Aguarde a recuperação das bases do mundo terminar.";
            if (constructing) return "Aguarde a montagem terminar.";
            var site = sites.Values.Where(s => XZ(s.Center, point) < 60f).OrderBy(s => XZ(s.Center, point)).FirstOrDefault();
            if (site == null) return "Nenhuma base ocupada de teste a até 60 m.";
            foreach (var id in site.Residents.Concat(site.Prisoners).Concat(site.Pieces).ToArray()) {
                var data = Data(id); if (data == null || data.GetBool("vs_recruited", false)) continue;
                // Loaded objects are destroyed through the scene, and unloaded ones by removing
                // their ZDO.
                var obj = Instance(id); if (obj) ZNetScene.instance.Destroy(obj); else ZDOMan.instance.DestroyZDO(data);
            }
            Delete(site); return "Base ocupada de teste removida; personagens recrutados preservados.";
        }
        /// <summary>
        /// Stamps a populated, undefeated site as defeated when the departing body is one of its
        /// residents and no other resident is alive, free and unheld.
        /// </summary>
        public static void Departure(Humanoid body) {
            if (!world || world != ZoneSystem.instance || !body) return;
            var view = body.GetComponent<ZNetView>();
            if (!view || !view.IsValid()) return;
            var site = Home(view.GetZDO().GetString("vs_base_home", "")); if (site == null || !site.Populated || site.DefeatedAt != 0) return;
            var leaving = view.GetZDO().m_uid.ToString();
            // A body not on the resident list is ignored, as is a departure while another resident
            // still holds the base.
            if (!site.Residents.Contains(leaving) || site.Residents.Any(id => {
                    if (id == leaving) return false;
                    var data = Data(id);
                    return data != null && data.GetFloat("health", 1f) > 0f && !data.GetBool("vs_recruited", false) && !PrisonerCustody.HeldData(data);
                })) return;
            site.DefeatedAt = HumanReputation.Now; Save(site);
        }
        /// <summary>
        /// Removes the global key, the dictionary entry and the registry object or ZDO. Pieces and
        /// residents are not touched here.
        /// </summary>
        static void Delete(Site site) {
            if (site.SavedKey != null) world.RemoveGlobalKey(site.SavedKey);
            sites.Remove(site.Id);
            var registry = Instance(site.Registry);
            if (registry) ZNetScene.instance.Destroy(registry); else { var data = Data(site.Registry); if (data != null) ZDOMan.instance.DestroyZDO(data); }
        }

        // Recupera de forma fracionada para não congelar o jogo.
        static IEnumerator RestoreWorld(ZoneSystem owner) {
            // Takes a snapshot of every ZDO through reflection. Enumerating the array stays valid
            // across the yields below.
            var objects = ((Dictionary<ZDOID, ZDO>)HarmonyLib.AccessTools.Field(typeof(ZDOMan), "m_objectsByID").GetValue(ZDOMan.instance)).Values.ToArray();
            var siteObjects = new Dictionary<string, List<ZDO>>(); var residents = new Dictionary<string, List<ZDO>>(); var loaded = new Dictionary<string, Site>();
            var activeKeys = owner.GetGlobalKeys().Where(k => k.StartsWith(Prefix, StringComparison.Ordinal)).ToArray();
            var humans = new List<ZDO>();
            int humanPrefab = "VS_Human".GetStableHashCode();
            var sw = System.Diagnostics.Stopwatch.StartNew();
            foreach (var data in objects) {
                // A world change during any yield ends the coroutine without clearing recovering.
                // The Load for the new world runs its own pass.
                if (world != owner) yield break;
                if (data == null || !data.IsValid()) continue;
                if (data.GetPrefab() == humanPrefab) humans.Add(data);
                var json = data.GetString("vs_base_record", "");
                // Each valid record is loaded under its Id with Registry pointed at the ZDO that
                // holds it. A later ZDO with the same Id overwrites an earlier one. Unreadable
                // JSON is logged and skipped.
                if (json != "") try {
                    var restored = JsonConvert.DeserializeObject<Site>(json);
                    if (restored != null && !string.IsNullOrEmpty(restored.Id)) { restored.Registry = data.m_uid.ToString(); loaded[restored.Id] = restored; }
                } catch (Exception error) { Plugin.Instance?.RestorationLog($"Registro de base ilegível: {error.Message}", true); }
                // Pieces are grouped by their vs_faction_base id and people by their vs_base_home
                // id.
                var key = data.GetString("vs_faction_base", ""); if (key != "") { if (!siteObjects.TryGetValue(key, out var list)) siteObjects[key] = list = new List<ZDO>(); list.Add(data); }
                key = data.GetString("vs_base_home", ""); if (key != "") { if (!residents.TryGetValue(key, out var list)) residents[key] = list = new List<ZDO>(); list.Add(data); }
                // Yields a frame whenever 3 ms of work has passed.
                if (sw.ElapsedMilliseconds >= 3) { yield return null; sw.Restart(); }
            }
            if (world != owner) yield break;
            EncounterRespawns.RebindCurrentIds(Player.m_localPlayer, humans);
            Plugin.Instance?.RebindMapReferences(humans);
            // Covers ids that have a record as well as ids known only from tagged pieces.
            foreach (var id in loaded.Keys.Concat(siteObjects.Keys).Distinct().ToArray()) {
                if (world != owner) yield break;
                // The tags are checked again because they may have changed while the coroutine
                // yielded.
                siteObjects.TryGetValue(id, out var list); var objectsOfSite = list != null ? list.Where(d => d.IsValid() && d.GetString("vs_faction_base", "") == id).ToList() : null; if (objectsOfSite == null) objectsOfSite = new List<ZDO>();
                residents.TryGetValue(id, out var people); var group = people != null ? people.Where(d => d.IsValid() && d.GetString("vs_base_home", "") == id).ToList() : null; if (group == null) group = new List<ZDO>();
                // With no record, a site is rebuilt from its pieces and marked Ready, Populated
                // and Test. Test keeps it from being marked as a placed native location.
                if (!loaded.TryGetValue(id, out var site)) {
                    // Base antiga deixou peças persistidas; reconstrói o mínimo de campo e aproveita tudo.
                    var first = objectsOfSite.FirstOrDefault(); if (first == null) continue;
                    var model = RestoredBases.Models.FirstOrDefault(m => m.Key == first.GetString("vs_restored_model", ""));
                    if (model == null) continue;
                    // The anchor is a wood chest, or failing that a fire pit. Its rotation times
                    // the inverse of the part's rotation gives the base rotation, and the center
                    // is the anchor position minus the rotated part offset. Without an anchor, the
                    // first piece's position is used.
                    var anchor = objectsOfSite.FirstOrDefault(d => d.GetPrefab() == "piece_chest_wood".GetStableHashCode()) ??
                        objectsOfSite.FirstOrDefault(d => d.GetPrefab() == "fire_pit".GetStableHashCode());
                    var part = anchor == null ? null : model.Parts.FirstOrDefault(p => p.Name.GetStableHashCode() == anchor.GetPrefab());
                    var rotation = part == null ? Quaternion.identity : anchor.GetRotation() * Quaternion.Inverse(part.Rotation);
                    site = new Site {
                        Id = id, Model = model.Key, Center = part == null ? first.GetPosition() : anchor.GetPosition() - rotation * part.Position,
                        Yaw = rotation.eulerAngles.y, Radius = model.Radius, Ready = true, Populated = true, Test = true
                    };
                    // Faction comes from the piece tag, then the first resident's faction, and
                    // finally 1.
                    site.Faction = first.GetInt("vs_base_faction", group.FirstOrDefault()?.GetInt("vs_human_faction", 1) ?? 1);
                    site.Biome = Mathf.Max(0, FactionSpawns.Biome(WorldGenerator.instance.GetBiome(site.Center)));
                    // Generation is the highest generation among residents, at least 1, so only
                    // that generation is restored.
                    site.Generation = group.Count == 0 ? 1 : Mathf.Max(1, group.Max(d => d.GetInt("vs_base_generation", 1)));
                }
                site.Faction = FactionRules.Current(site.Faction);
                // Pieces and furniture always come from the world scan, replacing whatever the
                // record held.
                site.Pieces = objectsOfSite.Select(d => d.m_uid.ToString()).ToList();
                var furnitureNames = RestoredBases.Models.First(m => m.Key == site.Model).Parts
                    .Where(p => p.Name == "bed" || p.Name == "piece_chair" || p.Name == "VS_WoodenCell" || p.Name == "piece_chest_wood")
                    .Select(p => p.Name.GetStableHashCode()).ToArray();
                site.Furniture = objectsOfSite.Where(d => furnitureNames.Contains(d.GetPrefab())).Select(d => d.m_uid.ToString()).ToList();
                var sameGeneration = group.Where(d => d.GetInt("vs_base_generation", 1) == site.Generation).ToArray();
                site.Residents = sameGeneration.Where(d => !d.GetBool("vs_base_prisoner", false)).Select(d => d.m_uid.ToString()).ToList();
                site.Prisoners = sameGeneration.Where(d => d.GetBool("vs_base_prisoner", false)).Select(d => d.m_uid.ToString()).ToList();
                // Durante a montagem, peças já podem existir; defensores/mercador entram depois.
                if (site.Populated) { site.Spawned = site.Residents.Count; site.PrisonersSpawned = site.Prisoners.Count; }
                // The first matching active key becomes SavedKey. Save then sets a new key if the
                // registry changed, and any other keys for this id are removed below.
                site.SavedKey = activeKeys.FirstOrDefault(k => k.StartsWith(Prefix + id + "_", StringComparison.Ordinal));
                sites[id] = site; Save(site);
                if (site.Ready && !site.Test) NativeBaseLocations.MarkPlaced(site.Center);
                foreach (var key in activeKeys)
                    if (key != site.SavedKey && key.StartsWith(Prefix + id + "_", StringComparison.Ordinal)) owner.RemoveGlobalKey(key);
                if (sw.ElapsedMilliseconds >= 3) { yield return null; sw.Restart(); }
            }
            // Residents whose site was not rebuilt lose their home and world group.
            if (world == owner) {
                foreach (var entry in residents)
                    if (!sites.ContainsKey(entry.Key))
                        foreach (var data in entry.Value)
                            if (data.IsValid()) { data.Set("vs_base_home", ""); data.Set("vs_world_group", ""); }
                // Clearing recovering lets Tick and Start proceed.
                recovering = false; Plugin.Instance?.RestorationLog($"Ocupações recuperadas: {sites.Count} base(s), referências atualizadas após carregar.", false);
            }
        }
    }
}
