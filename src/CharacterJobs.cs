/*
 * Keeps an ordered job list (harvest a resource into a base's chests, treat downed allies, sit on
 * a base seat) for the local player or a recruited agent this client owns, and stores it as JSON
 * in the player's custom data or the character's ZDO. DrawJobList shows and edits the list with
 * Unity IMGUI: drag a grip to reorder, remove a job, or pick a base and goal. TickJobs is the
 * per-frame driver: every 1.5 s PickJob walks the list in order and starts the first job that can
 * run, and between picks it drives chest delivery, seating or the Orders helper. The runtime
 * fields (runningJob, jobChest, jobDrop, jobSeat, baseChair) are cleared together by StopJobs, and
 * StartJob calls StopJobs first, so at most one job runs per character. The static reservedSeats
 * map is shared by every instance, which keeps two characters from picking the same chair.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace ValheimSquad
{
    internal sealed class CharacterJobs
    {
        /// <summary>
        /// Persisted through JsonUtility. Fields marked NonSerialized are runtime-only and come
        /// back at their defaults after a reload.
        /// </summary>
        [Serializable]
        private sealed class Job
        {
            public JobKind Kind;
            /// <summary>
            /// Base is the work station's ZDO uid as a string, the same format DrawJobList writes.
            /// Resource is an item name token produced by HarvestResource.
            /// </summary>
            public string Base, Target, BaseName, Resource;
            /// <summary>
            /// Harvesting pauses once this base's work chests hold this many units. The editor
            /// accepts 1 to 999999.
            /// </summary>
            public int Goal = 100;
            /// <summary>
            /// Status is passed through ModText.Get for display. PickJob skips the job while Retry
            /// is later than Time.time. Harvesting and Delivering mark a trip in progress, and
            /// PickHarvest skips the goal check while either is set.
            /// </summary>
            [NonSerialized] public string Status;
            [NonSerialized] public int Stock;
            [NonSerialized] public float Retry;
            [NonSerialized] public bool Harvesting, Delivering;
        }

        /// <summary>
        /// Root object of the stored JSON. When Enabled is false, TickJobs does nothing.
        /// </summary>
        [Serializable] private sealed class JobList
        {
            public bool Enabled = true;
            public List<Job> Items = new List<Job>();
        }

        private enum JobKind
        {
            Harvest,
            Medic,
            Sit
        }

        private string goalText;
        private string chosenBase;
        private bool choosingBase;
        private Vector2 baseChoicesScroll;
        private Vector2 jobScroll;
        /// <summary>
        /// Row indices into jobs.Items: openJob is the expanded editor and draggedJob is the row
        /// whose grip was pressed. -1 means none.
        /// </summary>
        private int openJob = -1, draggedJob = -1;
        private readonly Humanoid Body;
        private readonly SquadAgent agent;
        private readonly ZNetView view;
        private Transform transform => Body.transform;
        /// <summary>
        /// Set only once the character is actually seated on jobSeat. Until then jobSeat is just
        /// the reserved destination.
        /// </summary>
        private Chair baseChair;
        /// <summary>
        /// Static, so it is shared by all characters. It maps a chair to the instance heading for
        /// it, and FindSeat skips those chairs.
        /// </summary>
        private static readonly Dictionary<Chair, CharacterJobs> reservedSeats = new Dictionary<Chair, CharacterJobs>();

        /// <summary>
        /// Storage key for both players and NPCs. Changing it orphans lists that are already saved.
        /// </summary>
        private const string JobsKey = "vs_jobs_v1";
        private JobList jobs;
        private Job runningJob;
        private Navigation jobNav;
        private Orders jobOrders;
        private Container jobChest;
        private ItemDrop jobDrop;
        private Chair jobSeat;
        /// <summary>
        /// Time.time of the next PickJob. StopJobs sets it to 0, so the next tick picks again
        /// immediately.
        /// </summary>
        private float nextJobPick;

        internal CharacterJobs(Humanoid body, SquadAgent agent = null)
        {
            Body = body;
            this.agent = agent;
            view = body.GetComponent<ZNetView>();
        }

        /// <summary>
        /// True only for the chair this instance currently targets.
        /// </summary>
        internal bool Reserves(Chair chair) => jobSeat == chair;

        /// <summary>
        /// IMGUI calls this once per event (layout, input, repaint). Each row therefore emits the
        /// same controls every time, and structural edits such as removal happen after the row is
        /// drawn.
        /// </summary>
        internal void DrawJobList(Rect rect, GUIStyle button, GUIStyle caption)
        {
            if (!Available) return;
            LoadJobs();
            GUILayout.BeginArea(new Rect(rect.x + 6, rect.y + 5, rect.width - 12, rect.height - 10));
            GUILayout.BeginHorizontal();
            GUILayout.Label(ModText.Get("Tarefas").ToUpperInvariant(), caption);
            GUILayout.EndHorizontal();
            if (jobs.Items.Count == 0) GUILayout.Label(ModText.Get("Shift + clique direito para atribuir."));
            jobScroll = GUILayout.BeginScrollView(jobScroll, GUILayout.Height(110));
            for (int i = 0; i < jobs.Items.Count; i++)
            {
                Job job = jobs.Items[i];
                string text = job.Kind == JobKind.Harvest ? ModText.Format("Coletar {0}", Localization.instance.Localize(job.Resource))
                    : ModText.Get(job.Kind == JobKind.Medic ? "Tratar aliados" : "Sentar no banco");
                Color color = GUI.color;
                if (runningJob == job) GUI.color = new Color(0.65f, 1f, 0.82f);
                GUILayout.BeginHorizontal();
                Rect gripArea = GUILayoutUtility.GetRect(24, 20, GUILayout.Width(24));
                GUI.Label(gripArea, "≡", button);
                Event dragEvent = Event.current;
                // A left press inside the grip starts a drag. Use() consumes the press so the row
                // button does not react to it.
                if (dragEvent.type == EventType.MouseDown && dragEvent.button == 0 && gripArea.Contains(dragEvent.mousePosition))
                {
                    draggedJob = i;
                    dragEvent.Use();
                }
                // The drop target is matched on the grip's vertical band only. Example: dragging
                // row 3 onto row 0 removes index 3 and inserts it at 0, so it becomes the first
                // job and rows 0–2 shift down by one. Order is priority, so the running job is
                // stopped.
                if (dragEvent.type == EventType.MouseUp && dragEvent.button == 0
                    && dragEvent.mousePosition.y >= gripArea.yMin && dragEvent.mousePosition.y < gripArea.yMax)
                {
                    if (draggedJob >= 0 && draggedJob < jobs.Items.Count && draggedJob != i)
                    {
                        Job moved = jobs.Items[draggedJob];
                        jobs.Items.RemoveAt(draggedJob);
                        jobs.Items.Insert(i, moved);
                        StopJobs();
                        SaveJobs();
                        openJob = -1;
                        draggedJob = -1;
                        dragEvent.Use();
                    }
                    // Any release over a row ends the drag, even when nothing moved.
                    draggedJob = -1;
                }
                // Clicking a row toggles its editor and seeds the edit buffers from the job.
                // Nothing is applied until Salvar is pressed.
                if (GUILayout.Button(new GUIContent(text, ModText.Get(job.Status)), button)) { openJob = openJob == i ? -1 : i; goalText = job.Goal.ToString(); chosenBase = job.Base; choosingBase = false; }
                bool remove = GUILayout.Button("×", button, GUILayout.Width(24));
                GUILayout.EndHorizontal();
                GUI.color = color;
                // The separator's rect is reserved on every event so layout stays consistent, but
                // it is painted only during Repaint.
                if (i + 1 < jobs.Items.Count)
                {
                    Rect separator = GUILayoutUtility.GetRect(1, 1, GUILayout.ExpandWidth(true), GUILayout.Height(1));
                    if (Event.current.type == EventType.Repaint)
                    {
                        GUI.color = new Color(0.72f, 0.64f, 0.52f, 0.35f);
                        GUI.DrawTexture(separator, Texture2D.whiteTexture);
                        GUI.color = color;
                    }
                    GUILayout.Space(2);
                }
                // i-- makes the loop continue with the job that slid into slot i after the
                // removal.
                if (remove) { StopJobs(); jobs.Items.RemoveAt(i--); openJob = draggedJob = -1; SaveJobs(); }
            }
            GUILayout.EndScrollView();
            // rawType still sees a release that happened outside the scroll view or was already
            // consumed, so a drag never stays pending.
            if (Event.current.rawType == EventType.MouseUp) draggedJob = -1;
            // Bounds check, because the list can shrink during this same event.
            if (openJob >= 0 && openJob < jobs.Items.Count)
            {
                Job job = jobs.Items[openJob];
                GUILayout.Label(ModText.Get(job.Status) ?? "");
                if (job.Kind == JobKind.Medic) GUILayout.Label(ModText.Get("Em qualquer lugar"));
                else if (string.IsNullOrEmpty(job.Base)) GUILayout.Label(ModText.Get("Tarefa antiga: adicione novamente perto de uma base."));
                if (job.Kind != JobKind.Medic)
                {
                    // Resolved every frame. A station whose name is "" counts as invalid here, and
                    // PickJob reports such a station as a deleted base.
                    CraftingStation baseStation = WorkBases.Resolve(chosenBase);
                    bool validBase = baseStation && WorkBases.Name(baseStation) != "";
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(ModText.Get("Base"), GUILayout.Width(45));
                    if (GUILayout.Button(validBase ? WorkBases.Name(baseStation) : ModText.Get("Selecionar base"))) choosingBase = !choosingBase;
                    GUILayout.EndHorizontal();
                    if (choosingBase)
                    {
                        baseChoicesScroll = GUILayout.BeginScrollView(baseChoicesScroll, GUILayout.Height(74));
                        foreach (CraftingStation station in WorkBases.Registered())
                            if (GUILayout.Button(WorkBases.Name(station)))
                            {
                                // Stored in the same uid-string form that AddJob writes.
                                chosenBase = WorkBases.View(station).GetZDO().m_uid.ToString();
                                choosingBase = false;
                            }
                        GUILayout.EndScrollView();
                    }
                    if (job.Kind == JobKind.Harvest)
                    {
                        GUILayout.BeginHorizontal();
                        // Live count of this resource across the chosen base's work chests, shown
                        // beside the goal field.
                        int stored = validBase ? BuildResources.WorkChests(baseStation).Sum(c => c.GetInventory().CountItems(job.Resource)) : 0;
                        GUILayout.Label(ModText.Format("Estoque: {0} / Meta:", stored));
                        goalText = GUILayout.TextField(goalText ?? "", 6, GUILayout.Width(62));
                        GUILayout.EndHorizontal();
                    }
                    // Non-harvest jobs keep their old goal. For harvest jobs TryParse overwrites
                    // it. Example: "250" enables Salvar with goal 250, while "0" or "abc" disables
                    // the button.
                    int goal = job.Goal;
                    bool canSave = validBase
                        && (job.Kind != JobKind.Harvest || (int.TryParse(goalText, out goal) && goal > 0 && goal <= 999999));
                    bool wasEnabled = GUI.enabled;
                    GUI.enabled = wasEnabled && canSave;
                    // Saving stops any running job and clears the runtime flags, so the next
                    // PickJob re-evaluates the job against its new base.
                    if (GUILayout.Button(ModText.Get("Salvar")))
                    {
                        StopJobs();
                        job.Base = chosenBase;
                        job.BaseName = WorkBases.Name(baseStation);
                        job.Goal = goal;
                        job.Retry = 0;
                        job.Harvesting = job.Delivering = false;
                        job.Status = null;
                        SaveJobs();
                        openJob = -1;
                        choosingBase = false;
                        // Drops keyboard focus from the goal text field.
                        GUI.FocusControl(null);
                    }
                    GUI.enabled = wasEnabled;
                }
            }
            GUILayout.EndArea();
        }

        internal bool JobsEnabled
        {
            get
            {
                if (!Available) return false;
                LoadJobs();
                return jobs.Enabled;
            }
        }

        /// <summary>
        /// Flips the whole list on or off, stops any running job and persists the change.
        /// </summary>
        internal void ToggleJobs()
        {
            if (!Available) return;
            LoadJobs();
            jobs.Enabled = !jobs.Enabled;
            StopJobs();
            SaveJobs();
        }

        /// <summary>
        /// A chest target takes precedence over the job kind. Harvest jobs otherwise report the
        /// Orders helper's status.
        /// </summary>
        internal string CurrentJobStatus
        {
            get
            {
                if (runningJob == null) return null;
                if (jobChest) return "Guardando materiais";
                return runningJob.Kind switch
                {
                    JobKind.Sit => "Sentar no banco",
                    JobKind.Medic => "Tratar aliados",
                    _ => jobOrders?.Status
                };
            }
        }

        /// <summary>
        /// Pixel height: 158 when collapsed, 245 with the editor open, 325 when the base chooser is
        /// also shown.
        /// </summary>
        internal int JobsPanelHeight =>
            openJob < 0 ? 158 : (choosingBase ? 325 : 245);

        /// <summary>
        /// The local player always qualifies. An NPC qualifies only if it has a recruited agent and
        /// this client owns its valid ZDO, which SaveJobs needs in order to write.
        /// </summary>
        private bool Available =>
            Body && (Body == Player.m_localPlayer || (agent && agent.Recruited && view && view.IsValid() && view.IsOwner()));

        /// <summary>
        /// Loads lazily once and then keeps the cached list, so later changes to the stored string
        /// are not re-read. Malformed JSON makes JsonUtility throw ArgumentException, which yields
        /// an empty list.
        /// </summary>
        private void LoadJobs()
        {
            if (jobs != null) return;
            string data = Body is Player player ? (player.m_customData.TryGetValue(JobsKey, out string value) ? value : "") : view.GetZDO().GetString(JobsKey, "");
            try { if (data.Length > 0) jobs = JsonUtility.FromJson<JobList>(data); }
            catch (ArgumentException) { jobs = null; }
            jobs ??= new JobList();
            // JSON without an Items array deserializes to null, which would break every loop over
            // the list.
            jobs.Items ??= new List<Job>();
        }

        /// <summary>
        /// Writes the whole list each time. NonSerialized runtime fields are not stored.
        /// </summary>
        private void SaveJobs()
        {
            string data = JsonUtility.ToJson(jobs);
            if (Body is Player player) player.m_customData[JobsKey] = data;
            else view.GetZDO().Set(JobsKey, data);
        }

        /// <summary>
        /// Maps a collider to the item token it yields, or null if it is not harvestable. Ore whose
        /// name contains "silver" gives silver ore and any other finite ore gives copper. Wood
        /// names with birch or oak give fine wood, pine gives round log, and anything else gives
        /// wood. Example: "Pinetree_01" lowercases to "pinetree_01" and maps to $item_roundlog.
        /// </summary>
        private static string HarvestResource(Collider hit)
        {
            FiniteOre ore = FiniteOre.Find(hit);
            if (ore) return ore.name.IndexOf("silver", StringComparison.OrdinalIgnoreCase) >= 0 ? "$item_silverore" : "$item_copperore";
            Component source = WoodTarget.Find(hit);
            if (!source) return null;
            string name = source.name.ToLowerInvariant();
            return name.Contains("birch") || name.Contains("oak") ? "$item_finewood" : name.Contains("pine") ? "$item_roundlog" : "$item_wood";
        }

        /// <summary>
        /// The job kind is chosen with resource first, then seat, then medic. Returns true when the
        /// click is handled, including the outside-base notice, and false when the hit is no job
        /// target. A medic job needs a downed character on the player side. A job with the same
        /// kind, base and resource is not added twice, so clicking two pines at one base yields one
        /// job.
        /// </summary>
        internal bool AddJob(Collider hit)
        {
            if (!Available) return false;
            string resource = HarvestResource(hit);
            Chair seat = hit.GetComponentInParent<Chair>();
            Character wounded = DownedBodyProxy.Resolve(hit);
            JobKind kind = resource != null ? JobKind.Harvest : seat ? JobKind.Sit : JobKind.Medic;
            if (resource == null && !seat && (!wounded || !HumanFactions.PlayerSide(wounded))) return false;
            CraftingStation station = kind == JobKind.Medic ? null : WorkBases.At(hit.transform.position);
            // The click is consumed with a notice, but no job is added.
            if (kind != JobKind.Medic && !station)
            {
                Plugin.Instance?.WorldNotice("Adicione esta tarefa dentro da área de uma base.", Body);
                return true;
            }
            string baseId = station ? WorkBases.View(station).GetZDO().m_uid.ToString() : null;
            string targetId = null;
            LoadJobs();
            if (!jobs.Items.Any(j => j.Kind == kind && j.Base == baseId && j.Target == targetId && j.Resource == resource)) { jobs.Items.Add(new Job { Kind = kind, Base = baseId, Target = targetId, Resource = resource, BaseName = WorkBases.Name(station) }); SaveJobs(); }
            return true;
        }

        /// <summary>
        /// Acts only while a job runs. It cancels medical work and Orders, stops navigation, frees
        /// the seat reservation, detaches a player seated on baseChair and releases an agent's
        /// seat. jobNav and jobOrders are kept for reuse.
        /// </summary>
        internal void StopJobs()
        {
            if (runningJob != null)
            {
                if (runningJob?.Kind == JobKind.Medic && MedicalTask.Busy(Body)) MedicalTask.Cancel(Body);
                if (jobOrders?.Active ?? false) jobOrders.Cancel();
                jobNav?.Stop("Parado");
                if (jobSeat is object) reservedSeats.Remove(jobSeat);
                if (baseChair && Body is Player stopped && stopped.GetAttachPoint() == baseChair.m_attachPoint) stopped.AttachStop();
                if (agent && jobSeat is object) agent.ReleaseBaseSeat();
                baseChair = null;
                jobChest = null;
                jobDrop = null;
                jobSeat = null;
                runningJob = null;
                nextJobPick = 0;
            }
        }

        /// <summary>
        /// One static buffer shared by all instances: overlaps beyond 1024 are dropped, and each
        /// query overwrites the previous one. Layer mask -1 covers all layers, and triggers are
        /// ignored.
        /// </summary>
        private static readonly Collider[] jobHits = new Collider[1024];
        private int NearbyJobHits(Vector3 point, float radius) => Physics.OverlapSphereNonAlloc(point, radius, jobHits, -1, QueryTriggerInteraction.Ignore);

        /// <summary>
        /// Scans 60 m around the station and keeps only colliders inside the base area. A TreeLog
        /// beats any non-log, and among equals the one nearest the character wins. Example: a
        /// standing tree 5 m away and a log 20 m away gives the log. Exhausted ore is skipped.
        /// </summary>
        private Collider FindHarvest(Job job, CraftingStation station)
        {
            if (!station)
            {
                GameObject remote = FactionBases.Instance(job.Target);
                return remote ? remote.GetComponentsInChildren<Collider>().FirstOrDefault(c => c.enabled && HarvestResource(c) == job.Resource) : null;
            }
            Vector3 center = station.transform.position;
            int count = NearbyJobHits(center, 60);
            Collider best = null;
            float bestDistance = float.MaxValue;
            bool bestIsTree = false;
            for (int i = 0; i < count; i++)
            {
                Collider candidate = jobHits[i];
                float distance = (candidate.transform.position - (transform.position)).sqrMagnitude;
                if (!WorkBases.Contains(center, candidate.transform.position)) continue;
                bool tree = candidate.GetComponentInParent<TreeLog>() != null;
                if ((bestIsTree && !tree) || (bestIsTree == tree && distance >= bestDistance)) continue;
                if (HarvestResource(candidate) != job.Resource) continue;
                FiniteOre ore = FiniteOre.Find(candidate);
                if (ore && ore.Remaining <= 0) continue;
                best = candidate; bestDistance = distance; bestIsTree = tree;
            }
            return best;
        }

        /// <summary>
        /// Returns the first chair in physics-result order, not the nearest, that is within build
        /// range, free, unreserved and not used by any squad agent.
        /// </summary>
        private Chair FindSeat(CraftingStation station)
        {
            int count = NearbyJobHits(station.transform.position, station.GetStationBuildRange());
            for (int i = 0; i < count; i++)
            {
                Chair found = jobHits[i].GetComponentInParent<Chair>();
                if (found && found.m_attachPoint && !found.IsInUse() && !reservedSeats.ContainsKey(found) && !SquadAgent.All.Any(a => a && a.UsesSeat(found))) return found;
            }
            return null;
        }

        /// <summary>
        /// Returns true while a job controls the character this frame and false otherwise.
        /// </summary>
        internal bool TickJobs(float dt)
        {
            if (!Available) return false;
            LoadJobs();
            if (!jobs.Enabled || jobs.Items.Count == 0) return false;
            if (Time.time >= nextJobPick) { nextJobPick = Time.time + 1.5f; PickJob(); }
            if (runningJob == null) return false;
            if (jobNav != null) jobNav.Mode = JobMovementMode();
            if (jobChest)
            {
                // A chest counts as reached within 2.8 m.
                if (Vector3.Distance(transform.position, jobChest.transform.position) > 2.8f) TickJobTravel(dt);
                else
                {
                    CraftingStation station = WorkBases.Resolve(runningJob.Base);
                    // Re-checks that the chest still belongs to the base. Only whole matching
                    // stacks that fit are moved. Phases are cleared only when nothing is left
                    // carried, and StopJobs runs regardless so PickJob chooses the next step.
                    if (station && BuildResources.WorkChests(station, false).Contains(jobChest))
                    {
                        Inventory source = Body.GetInventory(), chest = jobChest.GetInventory();
                        foreach (ItemDrop.ItemData carried in source.GetAllItems().Where(i => i.m_shared.m_name == runningJob.Resource).ToArray())
                            if (chest.CanAddItem(carried, carried.m_stack)) chest.MoveItemToThis(source, carried);
                        agent?.PersistInventory();
                        if (source.CountItems(runningJob.Resource) == 0) runningJob.Harvesting = runningJob.Delivering = false;
                    }
                    StopJobs();
                }
            }
            else if (jobSeat)
            {
                // Within 2.2 m and not yet seated: if someone else took the chair, the job stops;
                // otherwise the agent sits, or the player is attached.
                if (!baseChair && Vector3.Distance(transform.position, jobSeat.transform.position) <= 2.2f)
                {
                    if (jobSeat.IsInUse()) { StopJobs(); return true; }
                    jobNav.Stop("Parado");
                    if (agent) agent.SitInChair(jobSeat);
                    else ((Player)Body).AttachStart(jobSeat.m_attachPoint, null, false, false, true, jobSeat.m_attachAnimation, Vector3.zero);
                    baseChair = jobSeat;
                }
                else if (!baseChair) TickJobTravel(dt);
            }
            else
            {
                if (jobOrders?.Active ?? false)
                {
                    jobOrders.Tick(dt);
                    // Orders ending with a non-empty status counts as failure: the status is kept
                    // and the job waits 8 s. An empty status leaves runningJob set, and the next
                    // pick restarts it.
                    if (!jobOrders.Active && jobOrders.Status != "") { runningJob.Status = jobOrders.Status; runningJob.Retry = Time.time + 8; StopJobs(); }
                }
            }
            return true;
        }

        /// <summary>
        /// Navigation ending before arrival marks the job "Sem caminho" and backs it off 8 s.
        /// </summary>
        private void TickJobTravel(float dt)
        {
            jobNav.Tick(dt);
            if (!jobNav.Active)
            {
                runningJob.Status = "Sem caminho";
                runningJob.Retry = Time.time + 8;
                StopJobs();
            }
        }

        /// <summary>
        /// List order is priority. Jobs that cannot run record a status and fall through to the
        /// next. A higher job that becomes runnable replaces the current one, because StartJob
        /// stops it. If no job can start, everything stops and the next pick waits 1.5 s.
        /// </summary>
        private void PickJob()
        {
            foreach (Job job in jobs.Items)
            {
                if (job.Retry > Time.time) continue;
                if (job.Kind == JobKind.Medic)
                {
                    if (!AutomaticMedicine.HasTreatableAlly(Body) || !AutomaticMedicine.Safe(Body))
                        job.Status = "Sem atendimento disponível";
                    else
                    {
                        StopJobs();
                        // StopJobs runs before Try. If Try fails, the loop moves on to the next
                        // job.
                        if (!AutomaticMedicine.Try(Body)) continue;
                        runningJob = job; job.Status = "Em execução";
                        return;
                    }
                    continue;
                }
                CraftingStation station = WorkBases.Resolve(job.Base);
                if (station && WorkBases.Name(station) == "")
                {
                    job.Status = "Base excluída";
                    continue;
                }
                // Base jobs also require the character to stand inside that base's area.
                if (!string.IsNullOrEmpty(job.Base)
                    && (!station || !WorkBases.Contains(station.transform.position, transform.position)))
                {
                    job.Status = "Fora da área de trabalho";
                    continue;
                }
                if (job.Kind == JobKind.Sit)
                {
                    // A seat already reached or still free is kept instead of searching again.
                    if (runningJob == job && jobSeat && (!jobSeat.IsInUse() || baseChair == jobSeat)) return;
                    if (!station) { job.Status = "Tarefa antiga: adicione novamente perto de uma base."; continue; }
                    Chair seatChoice = FindSeat(station);
                    if (!seatChoice) { job.Status = "Sem assento livre"; continue; }
                    StartJob(job);
                    jobSeat = seatChoice;
                    reservedSeats[seatChoice] = this;
                    // The target is 0.8 m to the chair's right rather than the chair itself.
                    jobNav.Move(seatChoice.transform.position + seatChoice.transform.right * .8f);
                    return;
                }
                if (!station) { job.Status = "Tarefa antiga: adicione novamente perto de uma base."; continue; }
                if (PickHarvest(job, station)) return;
            }
            StopJobs(); nextJobPick = Time.time + 1.5f;
        }

        /// <summary>
        /// Chooses between picking up a drop, harvesting a source and delivering. The goal is
        /// checked only at the start of a trip, so a trip in progress finishes. Example: goal 100
        /// with 100 in the chests returns false with "Meta atingida", and PickJob tries the next
        /// job.
        /// </summary>
        private bool PickHarvest(Job job, CraftingStation station)
        {
            Inventory inventory = Body.GetInventory();
            var carried = inventory.GetAllItems().Where(i => i.m_shared.m_name == job.Resource).ToArray();
            if (carried.Length == 0) job.Delivering = false;
            if (!job.Harvesting && !job.Delivering)
            {
                job.Stock = BuildResources.WorkChests(station).Sum(c => c.GetInventory().CountItems(job.Resource));
                if (job.Stock >= job.Goal) { job.Status = "Meta atingida"; return false; }
                if (!BuildResources.WorkChests(station, false).Any()) { job.Status = "Sem baús disponíveis"; return false; }
            }
            // Used to test whether one more unit fits, taken from a carried stack or from the
            // prefab's item data.
            var wanted = carried.FirstOrDefault() ?? ResourceItem(job.Resource);
            float weight = inventory.GetTotalWeight(), capacity = StrengthCapacity.For(Body);
            // Full at 85% of capacity or when one more unit would not fit. Example: capacity 300
            // and weight 255 gives 255 ≥ 255, so the inventory counts as full.
            bool full = weight >= capacity * .85f || (wanted != null ? !inventory.CanAddItem(wanted, 1) || weight + wanted.m_shared.m_weight > capacity : inventory.GetEmptySlots() == 0);
            if (job.Delivering || full)
            {
                if (carried.Length == 0) { job.Harvesting = false; job.Status = "Inventário cheio"; return false; }
                return Deliver(job, station, carried);
            }
            ItemDrop nearbyItem = null;
            // Drops within 8 m whose whole stack fits by slot and weight are preferred over
            // harvesting.
            int count = NearbyJobHits(transform.position, 8);
            for (int i = 0; i < count && !nearbyItem; i++)
            {
                ItemDrop item = jobHits[i].GetComponentInParent<ItemDrop>();
                if (item && item.m_itemData.m_shared.m_name == job.Resource && inventory.CanAddItem(item.m_itemData, item.m_itemData.m_stack)
                    && weight + item.m_itemData.m_shared.m_weight * item.m_itemData.m_stack <= capacity) nearbyItem = item;
            }
            // Current orders continue unless a fitting drop appears while cutting or mining.
            if (runningJob == job && (jobOrders?.Active ?? false) && (jobDrop || !nearbyItem)) return true;
            Collider source = nearbyItem ? null : FindHarvest(job, station);
            if (!nearbyItem && !source)
            {
                // With no source left, any partial load is still delivered.
                if (carried.Length != 0) return Deliver(job, station, carried);
                job.Harvesting = false;
                job.Status = "Sem recurso disponível";
                return false;
            }
            job.Harvesting = true; StartJob(job);
            if (nearbyItem) { jobDrop = nearbyItem; jobOrders.Collect(nearbyItem); }
            else jobOrders.Set(source, source.bounds.center);
            return true;
        }

        private static ItemDrop.ItemData ResourceItem(string resource)
        {
            // Inverse of HarvestResource's tokens. Anything unrecognised falls back to "Wood".
            string prefab = resource == "$item_copperore" ? "CopperOre" : resource == "$item_silverore" ? "SilverOre" : resource == "$item_finewood" ? "FineWood" : resource == "$item_roundlog" ? "RoundLog" : "Wood";
            return ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>()?.m_itemData : null;
        }

        /// <summary>
        /// Keeps the current chest if it is still a work chest. Otherwise it chooses the nearest
        /// chest that can take at least one whole carried stack.
        /// </summary>
        private bool Deliver(Job job, CraftingStation station, ItemDrop.ItemData[] carried)
        {
            job.Delivering = true;
            var chests = BuildResources.WorkChests(station, false);
            if (runningJob == job && jobChest && chests.Contains(jobChest)) return true;
            Container chest = chests
                .Where(c => carried.Any(i => c.GetInventory().CanAddItem(i, i.m_stack)))
                .OrderBy(c => (c.transform.position - transform.position).sqrMagnitude).FirstOrDefault();
            if (!chest) { job.Status = "Sem espaço nos baús"; return false; }
            StartJob(job); jobChest = chest; jobNav.Move(chest.transform.position);
            return true;
        }

        /// <summary>
        /// Uses the agent's mode, or else the mode the plugin requests for this body, with Normal
        /// as the final fallback.
        /// </summary>
        private MovementMode JobMovementMode() => agent ? agent.Mode : Plugin.Instance?.RequestedMode(Body) ?? MovementMode.Normal;

        /// <summary>
        /// Navigation, steering and Orders are created once and reused. The next pick is delayed
        /// 1.5 s so a new job is not immediately replaced.
        /// </summary>
        private void StartJob(Job job)
        {
            StopJobs();
            if (jobNav == null)
            {
                jobNav = new Navigation(Body);
                if (Body is Player player) PlayerSteering.Attach(player, jobNav);
                else HumanBrain.Attach(Body, jobNav);
                jobOrders = new Orders(Body, jobNav);
            }
            jobNav.Mode = JobMovementMode();
            runningJob = job;
            job.Status = "Em execução";
            nextJobPick = Time.time + 1.5f;
        }
    }
}
