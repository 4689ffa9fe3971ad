/*
 * Runs one human NPC's behaviour each physics tick and keeps its state in the networked ZDO so
 * that it survives reloads and changes of ownership. Every enabled agent sits in the static All
 * list, and agents in a world group also sit in patrolMembers under that group id. Most scans over
 * other agents read these two collections. FixedUpdate decides what the agent does, in this order:
 * peace timers, seat pinning, unstuck checks, incapacitation, medicine, explicit orders, combat
 * target, and then base or patrol routines. Player commands such as Move, Stop, Follow and Attack
 * first stop jobs and clear retaliation. Damage goes through ReactToAttackCore, which also pulls
 * nearby same-group siblings into the fight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimSquad
{
    public sealed class SquadAgent : MonoBehaviour
    {
        /// <summary>
        /// Filled in OnEnable and emptied in OnDisable, so it holds only enabled agents. Faction,
        /// base, group and peace scans all iterate it.
        /// </summary>
        public static readonly List<SquadAgent> All = new List<SquadAgent>();
        /// <summary>
        /// Keyed by world group id. UnregisterPatrol removes a key as soon as its set becomes
        /// empty, so a lookup miss means the group has no enabled members.
        /// </summary>
        private static readonly Dictionary<string, HashSet<SquadAgent>> patrolMembers =
            new Dictionary<string, HashSet<SquadAgent>>();
        /// <summary>
        /// A value of -1 means no quiet period is being timed. Otherwise it holds the Time.time at
        /// which TickLocalPeace first saw the whole conflict group disengaged.
        /// </summary>
        private float quietSince = -1f;

        ZNetView view;
        Navigation navigation;
        Orders orders;
        Character target;
        bool combatWeaponSelected, following, selfDefending, resumeFollowing;
        /// <summary>
        /// think, attack and followUpdate are countdowns in seconds that FixedUpdate decrements by
        /// dt. worldFactionScan is an absolute Time.time deadline.
        /// </summary>
        float think, attack, followUpdate, worldFactionScan;
        ThreatMemory<Character> threats;
        /// <summary>
        /// Where the first blow of the current defence landed. Retaliation stops once the agent
        /// strays more than 30 m from this point.
        /// </summary>
        Vector3 retaliationOrigin;
        /// <summary>
        /// Index into route of the waypoint being walked to. It is mirrored to the ZDO key
        /// vs_route_index each time it advances.
        /// </summary>
        int routeIndex;
        readonly List<Vector3> route = new List<Vector3>();
        /// <summary>
        /// A reused buffer that NearbyCharacters.Collect refills on every scan, so perception does
        /// not allocate a new list each time.
        /// </summary>
        readonly List<Character> perceptionCandidates = new List<Character>();
        public bool AutoPickup = true;

        /// <summary>
        /// Runs at most once per ZDO, and only for the owner. The flag is set only when the count
        /// of items named "Bandagem" actually rose, so a failed add is retried on a later call.
        /// Start calls this and so does TryAutoMedicine, every 2 s.
        /// </summary>
        private void SupplyBandages()
        {
            if (!view || !view.IsValid() || !view.IsOwner() ||
                view.GetZDO().GetBool("vs_bandage_supply_v1", false)) { return; }
            GameObject prefab = ObjectDB.instance
                ? ObjectDB.instance.GetItemPrefab("VS_Bandage") : null;
            if (!prefab) { return; }
            int before = Body.GetInventory().CountItems("Bandagem");
            Body.GetInventory().AddItem(prefab, UnityEngine.Random.Range(8, 13));
            if (Body.GetInventory().CountItems("Bandagem") > before)
            {
                view.GetZDO().Set("vs_bandage_supply_v1", true);
                PersistInventory();
            }
        }
        internal bool SafeForMedicine()
        {
            return AutomaticMedicine.Safe(Body);
        }

        float medicalScan;
        /// <summary>
        /// Throttled to one attempt every 2 seconds. It returns true only when a treatment started,
        /// and FixedUpdate then ends the tick. An unrecruited agent with no order and no target may
        /// treat others, even while walking. Any other agent that is busy with orders, a target or
        /// movement declines. An idle recruit treats only itself.
        /// </summary>
        bool TryAutoMedicine()
        {
            if (Time.time < medicalScan) { return false; }
            medicalScan = Time.time + 2f;
            SupplyBandages();
            if (!Recruited && !orders.Active && !target)
            {
                return AutomaticMedicine.Try(Body, false);
            }
            if (orders.Active || target || navigation.Active) { return false; }
            return AutomaticMedicine.TrySelf(Body);
        }

        Chair baseChair;
        float baseWait, basePlan;
        /// <summary>
        /// seatGravity holds the rigidbody's gravity setting from before sitting, so
        /// ReleaseBaseSeat can restore it. seatColliders are the chair colliders whose collisions
        /// with seatBody are switched off.
        /// </summary>
        bool seatGravity;
        Collider[] seatColliders;
        Collider seatBody;
        /// <summary>
        /// Unstuck bookkeeping for TickBaseUnstuck. unstuckScan is the next 1 s check time,
        /// stuckSeconds counts consecutive stalled checks, and unstuckAnchor is the position those
        /// checks measure against.
        /// </summary>
        float unstuckScan, stuckSeconds, unstuckCooldown;
        Vector3 unstuckAnchor;
        /// <summary>
        /// An empty string stands for "no home base". This covers both an invalid view and a
        /// missing vs_base_home key.
        /// </summary>
        string BaseId => view && view.IsValid() ? view.GetZDO().GetString("vs_base_home", "") : "";

        /// <summary>
        /// The agent lives at a base only while it is unrecruited, has a home id and is not flagged
        /// as a base prisoner.
        /// </summary>
        public bool BaseResident => !Recruited && BaseId != "" &&
            !view.GetZDO().GetBool("vs_base_prisoner", false);

        /// <summary>
        /// A null BodyHealth or a body without a SquadAgent gives false. Otherwise rest is needed
        /// when any part value is below 99.8, so a part only slightly below full still sends a
        /// resident to bed.
        /// </summary>
        public static bool NeedsBaseRest(BodyHealth health)
        {
            return health && (health.Body.GetComponent<SquadAgent>()?.BaseResident ?? false) &&
                health.State.Parts.Any(p => p < 99.8f);
        }

        /// <summary>
        /// Uses the same patient criteria as the bed search in TickBaseHome. The distance test
        /// compares squared magnitude against 15 × 15 = 225, which avoids a square root.
        /// </summary>
        internal bool BaseAssistanceNeeded()
        {
            if (AutomaticMedicine.HasTreatableAlly(Body)) { return true; }
            return All.Any(a => a && a != this && !a.Recruited && a.FactionId == FactionId &&
                a.BaseId == BaseId && BodyHealth.Incapacitated(a.Body) &&
                !PrisonerCustody.Held(a.Body) && BodyHealth.Of(a.Body) is { } health &&
                !health.Carrier && !health.RestBed &&
                (a.transform.position - transform.position).sqrMagnitude < 15f * 15f);
        }

        internal bool UsesSeat(Chair chair)
        {
            return baseChair == chair;
        }

        internal void ReleaseBaseSeat()
        {
            // The cast to object tests the real reference. A chair that Unity has destroyed
            // compares equal to null but still passes here, so its animation flag, ignored
            // collisions and gravity are still undone.
            if ((object)baseChair == null) { return; }
            // When the chair object is gone, its attach animation name can't be read, so the
            // literal "attach_chair" is cleared instead.
            GetComponent<ZSyncAnimation>()?.SetBool(
                baseChair ? baseChair.m_attachAnimation : "attach_chair", false);
            // Restores collisions only with colliders that still exist. Destroyed ones are
            // skipped.
            if (seatBody != null && seatColliders != null)
                foreach (Collider c in seatColliders)
                    if (c)
                        Physics.IgnoreCollision(seatBody, c, false);
            Rigidbody rigid = GetComponent<Rigidbody>();
            if (rigid) { rigid.useGravity = seatGravity; }
            baseChair = null;
            seatColliders = null;
            baseWait = 0f;
        }

        /// <summary>
        /// Called every FixedUpdate and by SitInChair. The seat is released when the chair is gone,
        /// when a recruit's job does not reserve the chair, or when combat, incapacitation, medical
        /// work or custody begins. Otherwise the body is pinned to the attach point for this tick.
        /// </summary>
        void MaintainBaseSeat()
        {
            if (!baseChair) { ReleaseBaseSeat(); return; }
            if ((Recruited && !Jobs.Reserves(baseChair)) || target || selfDefending ||
                BodyHealth.Incapacitated(Body) || MedicalTask.Busy(Body) ||
                PrisonerCustody.Held(Body))
            {
                ReleaseBaseSeat();
                return;
            }
            Transform anchor = baseChair.m_attachPoint;
            if (!anchor) { ReleaseBaseSeat(); return; }

            // Clears the movement input so locomotion does not fight the pose that the transform
            // is being forced into.
            Body.SetMoveDir(Vector3.zero);
            Body.SetRun(false);
            transform.SetPositionAndRotation(anchor.position, anchor.rotation);
            Rigidbody rigid = GetComponent<Rigidbody>();
            if (rigid)
            {
                // Gravity is turned off while seated so the body does not sag below the attach
                // point between ticks. ReleaseBaseSeat restores seatGravity.
                rigid.useGravity = false;
                rigid.position = anchor.position;
                rigid.rotation = anchor.rotation;
                // Kinematic bodies are skipped because their velocity is not driven by physics.
                // Dynamic bodies are stopped so that leftover motion does not carry them off the
                // seat.
                if (!rigid.isKinematic) { rigid.linearVelocity = Vector3.zero; }
            }
            GetComponent<ZSyncAnimation>()?.SetBool(baseChair.m_attachAnimation, true);
        }

        /// <summary>
        /// A duration of 0 makes TickBaseHome release the seat on its next pass, because baseWait
        /// is already at or below zero. Jobs that reserve the chair keep it through
        /// MaintainBaseSeat.
        /// </summary>
        internal void SitInChair(Chair chair, float duration = 0f)
        {
            baseChair = chair;
            baseWait = duration;
            Rigidbody rigid = GetComponent<Rigidbody>();
            // Gravity is read here, before MaintainBaseSeat turns it off, so the release step
            // restores the agent's real setting rather than false.
            seatGravity = rigid && rigid.useGravity;
            seatBody = GetComponent<Collider>();
            seatColliders = chair.GetComponentsInChildren<Collider>();
            if (seatBody)
                foreach (Collider c in seatColliders)
                    if (c != seatBody) { Physics.IgnoreCollision(seatBody, c, true); }
            MaintainBaseSeat();
        }
        /// <summary>
        /// Returns false only for agents that do not live at a base, so TickPatrol continues to
        /// world-group and route logic. Residents always consume the tick. The chosen activity is
        /// re-planned every 3 s, in this order: seat timer, medicine, carrying an incapacitated
        /// housemate to a bed, resting in a bed, continuing a walk, idling, occasionally sitting,
        /// and otherwise strolling.
        /// </summary>
        bool TickBaseHome(float dt)
        {
            if (!BaseResident) { return false; }
            navigation.Mode = MovementMode.Walk;
            FactionBases.Site site = FactionBases.Home(BaseId);
            // The home site is not available, so the resident stands still and TickPatrol does not
            // fall back to patrolling.
            if (site == null) { return true; }
            baseWait -= dt; basePlan -= dt;
            if (baseChair)
            {
                if (baseWait <= 0f) { ReleaseBaseSeat(); }
                else { MaintainBaseSeat(); }
                return true;
            }
            // Between plans the agent only continues its current movement. Example: after a plan
            // at t = 0, ticks up to t = 3 just call navigation.Tick.
            if (basePlan > 0f) { navigation.Tick(dt); return true; }
            basePlan = 3f;

            BodyHealth own = BodyHealth.Of(Body);
            // When AutomaticMedicine.Safe returns false, the agent stays put instead of walking
            // around or treating anyone.
            if (!AutomaticMedicine.Safe(Body))
            {
                navigation.Stop("Parado");
                return true;
            }
            if (own && own.State.NeedsTreatment &&
                Body.GetInventory().CountItems("Bandagem") > 0)
            {
                if (AutomaticMedicine.TrySelf(Body)) { return true; }
                // Self-treatment did not start because someone is already treating this agent, so
                // it holds still for them.
                if (MedicalTask.BeingTreated(own))
                {
                    navigation.Stop("Parado");
                    return true;
                }
            }
            if (AutomaticMedicine.Try(Body, false)) { return true; }

            List<GameObject> furniture = FactionBases.FurnitureOf(site);
            // Takes the first bed in the site's furniture list that has no occupant. Destroyed
            // furniture entries are filtered out first.
            Bed bed = furniture.Where(o => o).Select(o => o.GetComponent<Bed>())
                .FirstOrDefault(b => b && !BodyHealth.BedOccupant(b));
            if (bed && own && !own.Passenger)
            {
                // A patient must be an unrecruited housemate of the same faction and base who is
                // incapacitated, not in custody, not carrying someone or already in a rest bed,
                // and within 15 m.
                BodyHealth patient = All.Where(a => a && a != this && !a.Recruited &&
                        a.FactionId == FactionId && a.BaseId == BaseId && BodyHealth.Incapacitated(a.Body) &&
                        !PrisonerCustody.Held(a.Body))
                    .Select(a => BodyHealth.Of(a.Body))
                    .FirstOrDefault(h => h && !h.Carrier && !h.RestBed &&
                        Vector3.Distance(h.transform.position, transform.position) < 15f);
                if (patient)
                {
                    // A patient already under treatment is left alone, and the helper waits in
                    // place.
                    if (patient.State.NeedsTreatment && MedicalTask.BeingTreated(patient))
                    {
                        navigation.Stop("Parado");
                        return true;
                    }
                    // Beyond 2 m the helper walks toward the patient. Within 2 m it tries to pick
                    // them up, and a successful carry starts a MedicalTask that takes them to the
                    // free bed.
                    if (Vector3.Distance(patient.transform.position, transform.position) > 2f)
                        navigation.Move(patient.transform.position);
                    else if (own.Carry(patient))
                    {
                        MedicalTask task = GetComponent<MedicalTask>();
                        if (!task) { task = gameObject.AddComponent<MedicalTask>(); }
                        task.BeginBed(Body, bed, false);
                    }
                    navigation.Tick(dt);
                    return true;
                }
            }
            // The resident itself is hurt (see NeedsBaseRest) and a free bed exists, so it starts
            // its own bed rest. true marks the task as the agent's own rest.
            if (NeedsBaseRest(own) && bed)
            {
                MedicalTask task = GetComponent<MedicalTask>();
                if (!task) { task = gameObject.AddComponent<MedicalTask>(); }
                task.BeginBed(Body, bed, true);
                return true;
            }
            if (navigation.Active) { navigation.Tick(dt); return true; }
            // Lingers after a finished walk until baseWait, set by the stroll below or by a seat,
            // runs out.
            if (baseWait > 0f) { return true; }

            // Roughly a 30% chance per 3 s plan to look for a seat before strolling.
            if (UnityEngine.Random.value < 0.30f)
            {
                // A chair qualifies only if it has an attach point, the game reports it unused,
                // and no loaded agent has claimed it as its baseChair.
                Chair chair = furniture.Where(o => o).Select(o => o.GetComponent<Chair>())
                    .FirstOrDefault(c => c && c.m_attachPoint && !c.IsInUse() &&
                        !All.Any(a => a && a.baseChair == c));
                // Close enough (under 2.2 m) to sit now, for a random 15–35 s.
                if (chair && Vector3.Distance(transform.position, chair.transform.position) < 2.2f)
                {
                    navigation.Stop("Parado");
                    SitInChair(chair, UnityEngine.Random.Range(15f, 35f));
                    return true;
                }
                if (chair)
                {
                    // Walks to a point 0.8 m off the chair's right side. A later plan sits once
                    // the 2.2 m check passes.
                    navigation.Move(chair.transform.position +
                        chair.transform.right * 0.8f);
                    return true;
                }
            }
            // Short, furniture-independent stroll around the base.
            Vector3 around = site.Center + UnityEngine.Random.insideUnitSphere *
                (site.Radius + 8f);
            around.y = site.Center.y;
            // Drops a ray from 4 m above, down to 12 m, onto terrain or building pieces. A ground
            // normal with y above 0.8 limits the slope to about 37°. Beds and cells are rejected.
            // The point must be reachable by a humanoid path or by approaching through a door.
            if (Physics.Raycast(around + Vector3.up * 4f, Vector3.down, out RaycastHit ground,
                    12f, LayerMask.GetMask("terrain", "piece", "static_solid"), QueryTriggerInteraction.Ignore) &&
                ground.normal.y > 0.8f && !ground.collider.GetComponentInParent<Bed>() &&
                !ground.collider.GetComponentInParent<WoodenCell>() && Pathfinding.instance &&
                (Pathfinding.instance.HavePath(transform.position, ground.point,
                     Pathfinding.AgentType.Humanoid) ||
                 DoorNavigation.TryApproach(Body, ground.point, out _)))
            {
                navigation.Move(ground.point);
                // After a stroll is issued, the agent lingers 8–18 s at the destination before the
                // next plan can move it again.
                baseWait = UnityEngine.Random.Range(8f, 18f);
            }
            navigation.Tick(dt);
            return true;
        }
        /// <summary>
        /// Counts a null navigation as not blocked. An active navigation also counts as blocked, so
        /// TickBaseUnstuck's position test decides whether that movement is actually making
        /// progress.
        /// </summary>
        static bool BlockedRoute(Navigation nav)
        {
            return nav != null && (nav.Active || nav.Status.StartsWith("Caminho bloqueado", StringComparison.Ordinal) ||
                nav.Status.StartsWith("Sem caminho", StringComparison.Ordinal));
        }

        /// <summary>
        /// Checks once per second. A check adds one stalled second when the agent is eligible, its
        /// route is blocked or a medical move is pending, and it is still within 0.5 m (0.25
        /// squared) of the anchor. Any other outcome resets the count and moves the anchor.
        /// </summary>
        void TickBaseUnstuck()
        {
            if (Time.time < unstuckScan) { return; }
            unstuckScan = Time.time + 1f;
            BodyHealth health = BodyHealth.Of(Body);
            bool eligible = BaseResident && !Plugin.MovementBlocked && Time.time >= unstuckCooldown &&
                !baseChair && !Body.IsSitting() && !Body.InAttack() && !target && !selfDefending &&
                !RegionLoadingGuard.Holding(Body) && !BodyHealth.Incapacitated(Body) &&
                !PrisonerCustody.Held(Body) && !(health &&
                    (health.RestBed || health.Carrier || health.Passenger)) &&
                AutomaticMedicine.Safe(Body);
            bool routeBlocked = BlockedRoute(navigation) ||
                GetComponent<MedicalTask>() is { MovementPending: true };
            if (!eligible || !routeBlocked ||
                (transform.position - unstuckAnchor).sqrMagnitude >= 0.25f)
            {
                stuckSeconds = 0f;
                unstuckAnchor = transform.position;
                return;
            }
            // Ten consecutive stalled checks, about 10 s, trigger a rescue. A 60 s cooldown
            // follows even if no recovery point is found.
            if ((stuckSeconds += 1f) < 10f) { return; }
            stuckSeconds = 0f;
            unstuckCooldown = Time.time + 60f;
            FactionBases.Site site = FactionBases.Home(BaseId);
            if (site == null || !health ||
                !FactionBases.RecoveryPoint(site, worldSlot, out Vector3 point)) { return; }
            ReleaseBaseSeat();
            health.RescuePosition(point);
            // After teleporting, the agent idles 2 s, and basePlan = 0 makes TickBaseHome re-plan
            // right after.
            baseWait = 2f;
            basePlan = 0f;
            unstuckAnchor = point;
        }

        /// <summary>
        /// The vs_spawn_profile flag makes this a one-time setup per ZDO, so reloading or calling
        /// Initialize again keeps the rolled stats. Biome is clamped to 0–7 before the experience
        /// band is looked up.
        /// </summary>
        public void ConfigurePatrol(int biome, int tier, int slot)
        {
            ZDO zdo = view.GetZDO();
            if (zdo.GetBool("vs_spawn_profile", false))
            {
                return;
            }
            biome = Mathf.Clamp(biome, 0, 7);
            PatrolRole role = FactionEquipment.Role(FactionId, slot, tier);
            zdo.Set("vs_equipment_tier", tier);
            zdo.Set("vs_patrol_role", (int)role);
            zdo.Set("vs_spawn_profile", true);

            Individual holder = Individual.Of(Body);
            holder?.Ensure();
            Attributes attributes = holder?.Data;
            if (attributes == null) { return; }
            // slot 0 is passed as a separate flag to the experience lookup.
            var (low, high) = FactionRules.PatrolExperience(biome, slot == 0);
            float experience = UnityEngine.Random.Range(low, high + 1);
            // Each attribute is experience × factor plus noise in [-3, 3], clamped to 1–100.
            // Example: experience 40 with the 0.8 Merchant factor gives 32 ± 3.
            float Roll(float factor = 1f) =>
                Mathf.Clamp(experience * factor + UnityEngine.Random.Range(-3f, 3f), 1f, 100f);
            attributes.Strength = Roll(role == PatrolRole.Merchant ? .8f : role == PatrolRole.Heavy ? 1.1f : 1f);
            attributes.Athletics = Roll(); attributes.Toughness = Roll();
            attributes.Combat = Roll(role == PatrolRole.Merchant ? .8f : 1f);
            attributes.Defense = Roll();
            attributes.UnifiedRevision = 1;
            // Stamina is filled to the new maximum before Apply. Health is set after Apply so it
            // reflects the new maximum health.
            attributes.Stamina = holder.MaxStamina;
            holder.Apply();
            Body.SetHealth(Body.GetMaxHealth());
            holder.Save();
            CompanionSkills.Of(Body)?.SeedPatrol(experience, role);
            ApplyIdentity();
        }

        /// <summary>
        /// Resolved in order. A stored active id is used as is. A stored id that
        /// FactionRules.Current maps to an active one is used in its mapped form, and only the
        /// owner writes it back. With neither, a ZDO flagged vs_hostile gets 4, and any other gets
        /// 1 or 2 from the stable hash of its world group (falling back to its uid string) modulo
        /// 2. Example: an even hash gives 1. An invalid view always gives 1.
        /// </summary>
        public int FactionId
        {
            get
            {
                if (!view || !view.IsValid()) { return 1; }
                var zdo = view.GetZDO();
                int value = zdo.GetInt("vs_human_faction", 0);
                if (FactionRules.Active(value)) { return value; }
                if (FactionRules.Active(FactionRules.Current(value)))
                {
                    int migrated = FactionRules.Current(value);
                    if (view.IsOwner()) { zdo.Set("vs_human_faction", migrated); }
                    return migrated;
                }
                string group = zdo.GetString("vs_world_group", zdo.m_uid.ToString());
                value = zdo.GetBool("vs_hostile", false) ? 4 :
                    1 + (int)((uint)group.GetStableHashCode() % 2u);
                zdo.Set("vs_human_faction", value);
                return value;
            }
        }
        /// <summary>
        /// The grudge is stored as an expiry time in HumanReputation.Now units and is active only
        /// while that time is still in the future. ReactToAttackCore sets it to Now + 120.
        /// </summary>
        public bool PlayerGrudge => view && view.IsValid() &&
            view.GetZDO().GetLong("vs_player_grudge", 0L) > HumanReputation.Now;
        /// <summary>
        /// Ids are clamped to 1–12. Identity is reapplied whether or not the view was valid.
        /// </summary>
        public void AssignFaction(int id)
        {
            if (view && view.IsValid())
                view.GetZDO().Set("vs_human_faction", Mathf.Clamp(id, 1, 12));
            ApplyIdentity();
        }
        /// <summary>
        /// Two agents share a conflict when they have the same non-empty world group and the same
        /// faction. An agent with no group shares a conflict only with itself.
        /// </summary>
        bool SameConflict(SquadAgent other)
        {
            return other == this || (worldGroup != "" &&
                other.worldGroup == worldGroup && other.FactionId == FactionId);
        }

        /// <summary>
        /// Owner-only. It clears the grudge and incident timers and resets the quiet timer. At
        /// reputation -30 or lower, the agent keeps its current fight, because Hostile stays true
        /// from reputation alone. Otherwise it drops a player-side target or defence.
        /// </summary>
        void EndLocalAggression()
        {
            if (!view || !view.IsValid() || !view.IsOwner()) { return; }
            view.GetZDO().Set("vs_player_grudge", 0L);
            view.GetZDO().Set("vs_incident_until", 0L);
            quietSince = -1f;
            if (HumanFactions.Reputation(FactionId) <= -30)
            {
                return;
            }
            if (HumanFactions.PlayerSide(target) ||
                (selfDefending && HumanFactions.PlayerSide(threats.Current(Time.time))))
            {
                ClearRetaliation();
                target = null;
                navigation.Stop("Parado");
                followUpdate = 0f;
            }
        }

        static bool FightingFit(Character c)
        {
            return c && !c.IsDead() && !BodyHealth.Incapacitated(c) &&
                !PrisonerCustody.Held(c);
        }

        /// <summary>
        /// Counts as engaged in three cases. The agent's own target is a fit player-side character
        /// within 35 m, and inside the 30 m leash if this is a defence. Or the local player's
        /// survivor combat target is this body, within 35 m. Or a fit recruit within 35 m is
        /// targeting this body.
        /// </summary>
        bool EngagedWithPlayer()
        {
            if (!FightingFit(Body)) { return false; }
            Character current = CombatTarget;
            if (FightingFit(current) && HumanFactions.PlayerSide(current) &&
                Vector3.Distance(transform.position, current.transform.position) <= 35f &&
                (!selfDefending || Vector3.Distance(transform.position, retaliationOrigin) <= 30f))
            {
                return true;
            }
            Player player = Player.m_localPlayer;
            if (FightingFit(player) && Plugin.Instance?.SurvivorCombatTarget == Body &&
                Vector3.Distance(player.transform.position, transform.position) <= 35f)
            {
                return true;
            }
            foreach (SquadAgent other in All)
            {
                if (other && other.Recruited && FightingFit(other.Body) &&
                    other.CombatTarget == Body &&
                    Vector3.Distance(other.transform.position, transform.position) <= 35f)
                {
                    return true;
                }
            }
            return false;
        }

        float peaceScan;
        /// <summary>
        /// Runs every 0.5 s for unrecruited agents that hold a grudge. When no member of the
        /// conflict group is engaged with the player for at least 3 s, every member ends its
        /// aggression. Example: first quiet scan at t = 10, still quiet at t = 13, so peace is
        /// made. Any engagement in between restarts the timer.
        /// </summary>
        void TickLocalPeace()
        {
            if (Recruited || Time.time < peaceScan || Time.timeScale <= 0f ||
                !view || !view.IsValid()) { return; }
            peaceScan = Time.time + 0.5f;
            if (view.GetZDO().GetLong("vs_player_grudge", 0L) == 0L)
            {
                quietSince = -1f;
                return;
            }
            foreach (SquadAgent agent in All)
            {
                if (agent && SameConflict(agent) && agent.EngagedWithPlayer())
                {
                    quietSince = -1f;
                    return;
                }
            }
            if (quietSince < 0f) { quietSince = Time.time; return; }
            if (Time.time - quietSince < 3f) { return; }
            foreach (SquadAgent agent in All)
            {
                if (agent && SameConflict(agent)) { agent.EndLocalAggression(); }
            }
        }

        /// <summary>
        /// Clears combat and order state before a map-driven move, so the move is not overridden on
        /// the next tick.
        /// </summary>
        public void MoveFromMap(Vector3 point)
        {
            ClearRetaliation();
            orders.Cancel();
            target = null; following = false;
            navigation.MoveMap(point, Plugin.MapStep);
        }

        /// <summary>
        /// Every precondition returns the same refusal. The agent must be eligible, must have
        /// agreed, the actor must be player-side, alive, not incapacitated and within 3 m.
        /// </summary>
        public string RecruitPrisonerBy(Humanoid actor)
        {
            if (!PrisonRecruitment.Eligible(this) || !PrisonRecruitment.Agreed(this) ||
                !HumanFactions.PlayerSide(actor) || actor.IsDead() ||
                BodyHealth.Incapacitated(actor) ||
                Vector3.Distance(actor.transform.position, transform.position) > 3f)
            {
                return "Não é possível aceitar sua proposta agora.";
            }
            // Claiming ownership may not take effect straight away. Until this client owns the
            // ZDO, the agent asks the player to retry instead of writing recruitment flags.
            if (!view.IsOwner()) { view.ClaimOwnership(); }
            if (!view.IsOwner()) { return "Aguarde um momento antes de tentar novamente."; }
            // Custody, combat, orders and grudge are all cleared before vs_recruited is set, so
            // the new recruit starts without hostile state.
            PrisonerCustody.Release(Body);
            ClearRetaliation();
            orders.Cancel(); target = null; navigation.Stop("Parado");
            view.GetZDO().Set("vs_player_grudge", 0L);
            view.GetZDO().Set("vs_recruited", true);
            PrisonRecruitment.Complete(this);
            DialogueRecruitment.Complete(this);
            SquadKnowledge.Learn(Body);
            EncounterRespawns.Departure(Body);
            ApplyIdentity();
            Follow();
            return "Está bem. Vou tentar construir outro caminho com vocês. "
                + "Abra a passagem: vou me juntar ao grupo.";
        }

        /// <summary>
        /// Checks run in order and return the first failure message: hostility or incapacity, an
        /// actor who is not player-side, custody, reputation below the faction's minimum, distance
        /// over 3 m, no prior dialogue agreement, and not enough coins.
        /// </summary>
        public string RecruitBy(Humanoid actor)
        {
            if (Hostile || Recruited || Body.IsDead() || BodyHealth.Incapacitated(Body))
                return "Não pode ser recrutado agora.";
            if (!HumanFactions.PlayerSide(actor)) return "Somente seu esquadrão pode recrutar.";
            if (PrisonerCustody.Held(Body)) return "Liberte o prisioneiro antes de negociar.";
            if (HumanFactions.Reputation(FactionId) < HumanFactions.RecruitMinimum(FactionId))
                return ModText.Format("{0}: requer reputação {1} (atual {2}).", new object[]
                {
                    HumanFactions.DisplayName(FactionId), HumanFactions.RecruitMinimum(FactionId),
                    HumanFactions.Reputation(FactionId)
                });
            if (Vector3.Distance(actor.transform.position, transform.position) > 3f)
                return "Aproxime-se do personagem.";
            if (!DialogueRecruitment.Agreed(this))
                return "Converse comigo primeiro. Ainda não aceitei sua proposta.";

            int cost = RecruitmentCost;
            if (actor.GetInventory().CountItems("$item_coins") < cost)
                return ModText.Format("São necessárias {0} moedas no inventário de quem negocia.",
                    new object[] { cost });
            // Coins are taken only after every check has passed. If the actor is itself an agent,
            // its inventory is saved so the deduction persists.
            actor.GetInventory().RemoveItem("$item_coins", cost);
            actor.GetComponent<SquadAgent>()?.PersistInventory();
            view.GetZDO().Set("vs_recruited", true);
            DialogueRecruitment.Complete(this);
            SquadKnowledge.Learn(Body);
            EncounterRespawns.Departure(Body);
            ApplyIdentity();
            Follow();
            return "Companheiro recrutado!";
        }

        /// <summary>
        /// A saved route of 2–4 points with revision 1 or higher is reloaded as is. Otherwise up to
        /// 24 candidates are probed around an origin, which is the current position on first build
        /// or the stored origin otherwise. Each accepted point needs a humanoid path from the
        /// previous point and a path back to the origin. At least two points, including the origin,
        /// are required.
        /// </summary>
        bool BuildRoute()
        {
            ZDO zdo = view.GetZDO();
            if (zdo == null) { return false; }
            int saved = zdo.GetInt("vs_route_count", 0);
            if (zdo.GetInt("vs_route_revision", 0) >= 1 && saved >= 2 && saved <= 4)
            {
                for (int i = 0; i < saved; i++)
                { route.Add(zdo.GetVec3("vs_route_" + i, transform.position)); }
                // The modulo keeps a stale saved index inside the restored route.
                routeIndex = zdo.GetInt("vs_route_index", 0) % route.Count;
                return true;
            }
            Vector3 origin = zdo.GetInt("vs_route_revision", 0) < 1
                ? transform.position : zdo.GetVec3("vs_route_origin", transform.position);
            zdo.Set("vs_route_origin", origin);

            List<Vector3> points = new List<Vector3> { origin };
            // Bearings start from the uid hash, so each agent's search is repeatable. Each attempt
            // turns 47° more. Example: start 100° gives 100°, 147°, 194° and so on. The distance
            // grows with accepted points: 90 m, 120 m, then 150 m.
            float bearing = (uint)zdo.m_uid.GetHashCode() % 360u;
            for (int attempt = 0; attempt < 24 && points.Count < 4; attempt++)
            {
                Vector3 around = origin + Quaternion.Euler(0f,
                    bearing + attempt * 47f, 0f) * Vector3.forward *
                    (90f + (points.Count - 1) * 30f) + Vector3.up * 80f;
                // Drops from 80 m above, down to 160 m, onto terrain only. Slopes with normal y
                // below 0.6 and points less than 0.5 m above water level are skipped.
                if (!Physics.Raycast(around, Vector3.down, out RaycastHit ground, 160f,
                        LayerMask.GetMask("terrain"), QueryTriggerInteraction.Ignore) ||
                    ground.normal.y < 0.6f || ground.point.y < ZoneSystem.instance.m_waterLevel + .5f)
                { continue; }
                if (Pathfinding.instance && Pathfinding.instance.HavePath(points[points.Count - 1],
                        ground.point, Pathfinding.AgentType.Humanoid) &&
                    Pathfinding.instance.HavePath(ground.point, origin,
                        Pathfinding.AgentType.Humanoid)) { points.Add(ground.point); }
            }
            if (points.Count < 2) { return false; }
            route.AddRange(points);
            // Patrolling starts at index 1 because index 0 is the origin the agent is standing on.
            routeIndex = 1;
            for (int i = 0; i < route.Count; i++)
            {
                zdo.Set("vs_route_" + i, route[i]);
            }
            zdo.Set("vs_route_count", route.Count);
            zdo.Set("vs_route_index", routeIndex);
            zdo.Set("vs_route_revision", 1);
            return true;
        }

        float routeWait, routeRetry;
        bool travelling;
        /// <summary>
        /// Base residents are handled by TickBaseHome, and group followers by TickWorldGroup.
        /// Otherwise, with no route yet, a build is attempted at most every 15 s. Each finished
        /// walk advances the index cyclically and pauses: 25 s after reaching the point, 5 s after
        /// any other stop. Example: with 3 points, index 2 wraps to 0.
        /// </summary>
        void TickPatrol(float dt)
        {
            if (TickBaseHome(dt)) { return; }
            navigation.Mode = MovementMode.Walk;
            if (TickWorldGroup(dt)) { return; }
            routeWait -= dt; routeRetry -= dt;
            if (route.Count == 0)
            {
                if (routeRetry > 0f) { return; }
                routeRetry = 15f;
                if (!BuildRoute()) { return; }
            }
            if (routeWait > 0f) { return; }
            if (travelling && !navigation.Active)
            {
                // Arrival is recognised only by this exact navigation status string. Any other
                // reason for stopping counts as failed.
                bool arrived = navigation.Status == "Destino alcançado";
                routeIndex = (routeIndex + 1) % route.Count;
                view.GetZDO().Set("vs_route_index", routeIndex);
                routeWait = arrived ? 25f : 5f;
                travelling = false;
                return;
            }
            else if (!navigation.Active) { navigation.Move(route[routeIndex]); travelling = true; }
            navigation.Tick(dt);
        }

        /// <summary>
        /// Returns the closest character within 18 m that passes the filter, or null. It is used
        /// for unrecruited scans and for hostile re-targeting.
        /// </summary>
        Character NearestSquadTarget()
        {
            NearbyCharacters.Collect(transform.position, 18f, perceptionCandidates);
            return TargetChoice.Closest(perceptionCandidates, c =>
            {
                if (!c || c == Body || c.IsDead() || BodyHealth.Incapacitated(c))
                    return false;
                bool player = c == Player.m_localPlayer;
                bool member = c.GetComponent<SquadAgent>();
                bool biomeEnemy = HumanFactions.BiomeEnemy(c.GetFaction());
                // Characters other than the local player, squad agents and biome enemies are
                // considered only by unrecruited agents of faction 4 or a minor faction, and never
                // training dummies.
                if (!player && !member && !biomeEnemy &&
                    !(!Recruited && (FactionId == 4 || FactionRules.Minor(FactionId)) &&
                    c.GetFaction() != Character.Faction.TrainingDummy))
                { return false; }
                // After the category filter, the candidate must still be an enemy by BaseAI, not
                // in custody, within 18 m and detectable by HumanBrain.
                return BaseAI.IsEnemy(Body, c) && !PrisonerCustody.Held(c) &&
                    Vector3.Distance(c.transform.position, transform.position) < 18f &&
                    HumanBrain.CanDetect(Body, c);
            }, c => Vector3.Distance(c.transform.position, transform.position));
        }

        public Humanoid Body { get; private set; }
        internal Collider HiveCollider => orders?.HiveCollider;
        /// <summary>
        /// Resetting the flag makes the next combat tick call CombatWeapon.Equip again for
        /// recruits.
        /// </summary>
        internal void RefreshCombatWeapon()
        {
            combatWeaponSelected = false;
            orders?.RefreshCombatWeapon();
        }
        public MovementMode Mode
        {
            get => navigation.Mode;
            // The setter also persists the mode under vs_movement_mode, which Start reads back.
            set
            {
                navigation.Mode = value;
                if (view && view.IsValid())
                    view.GetZDO().Set("vs_movement_mode", (int)value);
            }
        }
        public bool Recruited => view && view.GetZDO() != null && view.GetZDO().GetBool("vs_recruited", false);
        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, this reads as: unrecruited and reputation at
        /// or below -30, or unrecruited and either a live grudge or a current player-side threat.
        /// </summary>
        public bool Hostile => !Recruited && HumanFactions.Reputation(FactionId) <=
            -30 || (!Recruited && (PlayerGrudge ||
            HumanFactions.PlayerSide(threats?.Current(Time.time))));
        /// <summary>
        /// A non-empty order status takes priority, then combat, then following, then the
        /// navigation status.
        /// </summary>
        public string Status => orders != null && orders.Status != "" ? orders.Status :
            (target ? "Em combate" : following ? "Seguindo" :
                navigation?.Status ?? "Parado");
        public Character CombatTarget => target ? target : orders?.CombatTarget;

        void Awake()
        {
            Body = GetComponent<Humanoid>();
            view = GetComponent<ZNetView>();
            // The navigation instance is shared by this component, Orders and, from Start,
            // HumanBrain, so all movement goes through one controller.
            navigation = new Navigation(Body);
            orders = new Orders(Body, navigation);
            // The threat memory accepts only attackers that pass ValidAggressor.
            threats = new ThreatMemory<Character>(ValidAggressor);
        }

        void OnEnable()
        {
            // groupRefresh = 0 forces RefreshWorldGroup on the next call. RegisterPatrol does
            // nothing until worldGroup has been set by LoadWorldGroup or AssignWorldGroup.
            All.Add(this);
            groupRefresh = 0f;
            RegisterPatrol();
            if (Body) { Body.m_onDamaged += OnDamaged; }
        }

        void OnDisable()
        {
            // Leaves group membership, jobs, seat and pacing before removal, so other agents stop
            // seeing this one and the chair's collisions and gravity are restored.
            UnregisterPatrol();
            StopJobs();
            ReleaseBaseSeat();
            All.Remove(this);
            SquadPace.Release(Body);
            if (Body)
            {
                Body.m_onDamaged -= OnDamaged;
                CombatDirector.Release(Body);
            }
            threats?.Clear();
        }

        bool ValidAggressor(Character attacker)
        {
            // Dead, incapacitated or held attackers and self-damage are never recorded.
            if (!attacker || attacker == Body || attacker.IsDead() ||
                BodyHealth.Incapacitated(attacker) || PrisonerCustody.Held(attacker)) { return false; }
            // Never defend against, or be pulled into, another loyal survivor.
            return !Recruited || (attacker != Player.m_localPlayer &&
                attacker.GetComponent<SquadAgent>()?.Recruited != true);
        }
        void OnDamaged(float damage, Character attacker)
        {
            // Zero or negative damage does not start retaliation.
            if (damage > 0f) { ReactToAttack(attacker); }
        }

        /// <summary>Defend a friendly actor struck by a valid aggressor (also used for status/weapon harm).</summary>
        public void ReactToAttack(Character attacker)
        {
            // notifyGroup = true lets a direct hit alert nearby group siblings.
            ReactToAttackCore(attacker, true);
        }

        void ReactToAttackCore(Character attacker, bool notifyGroup)
        {
            // A recruit that is stealthed or blocking does not switch to retaliation.
            if (Recruited)
            {
                if (StealthState.Enabled(Body) || CombatPosture.Blocking(Body))
                { return; }
            }
            // Only the owner reacts. Record returns false for attackers that fail ValidAggressor,
            // and those hits are ignored.
            if (!view || !view.IsValid() || !view.IsOwner() || Body.IsDead() ||
                !threats.Record(attacker, Time.time, 15f)) { return; }
            if (!Recruited && HumanFactions.PlayerSide(attacker))
            {
                // Hitting an unrecruited agent from the player side gives it a grudge that lasts
                // 120 reputation-time units from now.
                view.GetZDO().Set("vs_player_grudge",
                    HumanReputation.Now + 120L);
            }
            // Retain the first resolved engagement until this defence ends, while
            // still recording any new threat in the memory above.
            if (!selfDefending)
            {
                // Only the first hit of a defence records the leash origin, the follow state to
                // resume and a weapon choice. Later hits retarget without moving the leash.
                combatWeaponSelected = false;
                retaliationOrigin = transform.position;
                resumeFollowing = following;
                if (!Recruited && !Body.InAttack())
                { Body.EquipBestWeapon(attacker, null, null, null); }
            }
            StopJobs();
            ReleaseBaseSeat();
            selfDefending = true;
            // notifyGroup is false when called from AlertWorldGroup, so an alerted sibling does
            // not re-alert the group.
            orders.Cancel(); following = false; target = attacker; followUpdate = 0f;
            if (notifyGroup) { AlertWorldGroup(attacker); }
        }

        /// <summary>Whether this companion is currently self-defending against a named actor.</summary>
        public bool RetaliatingAgainst(Character actor)
        {
            // True only when the actor is the threat memory's current choice at this time.
            return actor && threats.Current(Time.time) == actor;
        }
        void ClearRetaliation()
        {
            // Releases combat and pacing slots and forgets all threats. The leash and resume flags
            // reset as well.
            CombatDirector.Release(Body);
            SquadPace.Release(Body);
            threats.Clear();
            selfDefending = false; resumeFollowing = false;
        }

        void Start()
        {
            // The world group is loaded before identity and inventory so that group registration
            // exists from the first tick.
            LoadWorldGroup();
            if (BaseResident)
            {
                // Residents start with the chair pose cleared, so a body loaded seated does not
                // stay posed without a baseChair.
                GetComponent<ZSyncAnimation>()?.SetBool("attach_chair", false);
            }
            if (BaseResident && !GetComponent<BaseBedWake>())
            {
                gameObject.AddComponent<BaseBedWake>();
            }
            ApplyIdentity();
            string packed = view && view.GetZDO() != null ? view.GetZDO().GetString("vs_inventory", "") : "";
            if (packed != "")
            {
                // Restores the saved base64 inventory. Items marked equipped have the flag cleared
                // before EquipItem, so EquipItem actually equips them.
                Body.GetInventory().Load(new ZPackage(packed));
                foreach (ItemDrop.ItemData item in Body.GetInventory().GetAllItems()
                    .Where(i => i.m_equipped).ToArray())
                {
                    item.m_equipped = false;
                    Body.EquipItem(item, false);
                }
            }
            else if (!view.GetZDO().GetBool("vs_base_prisoner", false))
            {
                Equip();
            }
            // Subscribed after the restore and loadout, so those steps do not save through this
            // handler.
            Body.GetInventory().m_onChanged += SaveInventory;
            SquadKnowledge.Learn(Body);
            SupplyBandages();
            following = false;
            // Uses the stored mode if present. Otherwise a true vs_running flag means Sprint, and
            // anything else means Normal.
            navigation.Mode = (MovementMode)view.GetZDO().GetInt("vs_movement_mode",
                view.GetZDO().GetBool("vs_running", false) ? (int)MovementMode.Sprint : (int)MovementMode.Normal);
            navigation.CanSwimStep = (from, to) => SwimmingRecovery.ClearStep(Body, from, to);
            // Sprinting needs both the individual's ability and the squad pacing allowance.
            navigation.CanSprint = () => (Individual.Of(Body)?.CanSprint ?? false) &&
                SquadPace.Allows(Body);
            navigation.IsStealth = () => StealthState.Enabled(Body);
            HumanBrain.Attach(Body, navigation);
            // Ensures every agent has a custody component so the PrisonerCustody checks elsewhere
            // have one to query.
            if (!GetComponent<PrisonerCustody>())
            {
                gameObject.AddComponent<PrisonerCustody>();
            }
        }

        public void PersistInventory() => SaveInventory();
        /// <summary>
        /// Owner-only. It writes the inventory as base64 under vs_inventory, the key that Start
        /// restores from.
        /// </summary>
        void SaveInventory()
        {
            if (view && view.IsValid() && view.IsOwner())
            {
                SquadKnowledge.Learn(Body);
                ZPackage package = new ZPackage();
                Body.GetInventory().Save(package);
                view.GetZDO().Set("vs_inventory", package.GetBase64());
            }
        }
        /// <summary>
        /// Example: hostile with faction 0 becomes faction 4, non-hostile becomes 1. A negative
        /// biome is taken from the world position, and a negative tier is derived from the faction
        /// and biome.
        /// </summary>
        public void Initialize(bool hostile, int faction = 0, int biome = -1,
            int tier = -1, int slot = 0)
        {
            view.GetZDO().Set("vs_hostile", hostile);
            AssignFaction(faction > 0 ? faction : (hostile ? 4 : 1));
            if (biome < 0) { biome = FactionSpawns.Biome(WorldGenerator.instance.GetBiome(transform.position)); }
            biome = Mathf.Max(0, biome);
            ConfigurePatrol(biome, tier >= 0 ? tier : FactionSpawns.Tier(FactionId, biome), slot);
        }

        public int RecruitmentCost
        {
            get
            {
                Individual holder = Individual.Of(Body);
                holder?.Ensure();
                // Falls back to a cost of 10 when no individual data exists.
                return holder?.Data?.Cost(Plugin.Instance.Price.Value) ?? 10;
            }
        }

        void ApplyIdentity()
        {
            Individual holder = Individual.Of(Body);
            holder?.Ensure();
            // Every agent is put in the Players faction, whatever its hostility. Hostility is
            // tracked separately, through Hostile and the target logic.
            Body.m_name = holder?.Data?.Name ?? "Andarilho";
            Body.m_faction = Character.Faction.Players;
        }

        /// <summary>Transfer the ally's currently equipped tool from the player.</summary>
        public string ReceiveTool(Player player)
        {
            if (!Recruited || Vector3.Distance(player.transform.position, transform.position) > 8f)
                return "Aproxime o sobrevivente do aliado (8 m).";
            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            if (weapon == null || !player.GetInventory().ContainsItem(weapon))
                return "Equipe uma ferramenta do inventário.";
            ItemDrop.ItemData copy = weapon.Clone(); copy.m_stack = 1;
            if (!Body.GetInventory().CanAddItem(copy, 1) || !Body.GetInventory().AddItem(copy))
                return "Inventário do aliado cheio.";
            player.UnequipItem(weapon, false); player.GetInventory().RemoveOneItem(weapon);
            return "Ferramenta entregue ao aliado.";
        }

        void Equip()
        {
            if (!view || !view.IsValid()) { return; }
            FactionEquipment.Equip(this);
        }

        public void Context(Collider hit, Vector3 point)
        {
            StopJobs();
            ClearRetaliation();
            target = null; following = false;
            // When the order system doesn't accept the clicked collider, the click falls back to a
            // plain move to the point.
            if (!orders.Set(hit, point)) { navigation.Move(point); }
        }

        public void Collect(Component collectible)
        {
            StopJobs();
            ClearRetaliation();
            target = null; following = false;
            orders.Collect(collectible);
        }

        public void Move(Vector3 point)
        {
            StopJobs();
            ClearRetaliation();
            orders.Cancel(); target = null; following = false; navigation.Move(point);
        }

        public void Stop()
        {
            StopJobs();
            ClearRetaliation();
            orders.Cancel(); target = null; following = false; navigation.Stop("Parado");
        }

        /// <summary>Clear the conversation-only wait; ordinary manual movement is untouched.</summary>
        internal void EndConversation()
        {
            if (!navigation.Active && navigation.Status == "Conversando")
                navigation.Stop("Parado");
        }

        public void Follow(Character leader = null)
        {
            StopJobs();
            ClearRetaliation();
            orders.Cancel();
            target = null;
            // With no leader the agent follows the local player through FixedUpdate. With a leader
            // the follow is handled by Orders, and following stays false.
            following = leader == null;
            if (leader) { orders.Follow(leader); }
        }

        public void Attack(Character enemy)
        {
            StopJobs();
            ClearRetaliation();
            following = false;
            target = null;
            orders.Attack(enemy);
            // followUpdate = 0 lets chase or follow movement refresh on the next tick.
            followUpdate = 0f;
        }

        CharacterJobs jobsController;
        /// <summary>
        /// Created on first use. StopJobs does nothing until then.
        /// </summary>
        internal CharacterJobs Jobs => jobsController ?? (jobsController = new CharacterJobs(Body, this));
        void StopJobs() => jobsController?.StopJobs();

        void FixedUpdate()
        {
            // Only the owner simulates a live agent, and only once the plugin is ready.
            if (!Plugin.Ready || !view || !view.IsValid() || !view.IsOwner() ||
                Body.IsDead()) { return; }
            if (StrategicSailing.IsPilot(Body)) { return; }
            // Peace, seat pinning and unstuck checks run before the incapacitation early-out, so
            // seats and rescues are still kept while resting or held.
            TickLocalPeace();
            MaintainBaseSeat();
            TickBaseUnstuck();
            if (RegionLoadingGuard.Holding(Body) || BodyHealth.Incapacitated(Body) ||
                BodyHealth.IsResting(Body) || PrisonerCustody.Held(Body))
            {
                // Resting beds, stretchers and captivity are intentionally harmless;
                // normal AI must not step an incapacitated human out of their pose.
                StopJobs();
                Body.SetMoveDir(Vector3.zero);
                return;
            }
            // A running medical task owns movement, so nothing below may steer the body.
            if (MedicalTask.Busy(Body))
            {
                return;
            }
            // While paused or in a menu, movement input is zeroed and all timers freeze.
            if (Time.timeScale <= 0f || Menu.IsVisible()) { Body.SetMoveDir(Vector3.zero); return; }
            float dt = Time.fixedDeltaTime;
            if (Recruited)
            {
                if (StealthState.Enabled(Body) || CombatPosture.Blocking(Body))
                {
                    // A recruit that enters stealth or blocks drops any retaliation or target at
                    // once.
                    if (target || selfDefending) { ClearRetaliation(); target = null; navigation.Stop("Parado"); }
                }
            }
            // While retaliating: keep chasing the attacker only while they are near and within the
            // defence band of where we were struck; beyond that leash, stop and resume living.
            if (selfDefending)
            {
                // A defence continues only while the current threat is valid, within 35 m, and the
                // agent is within 30 m of where it was hit. Coming within 5 m of the suspect
                // renews the 15 s memory.
                Character suspect = threats.Current(Time.time);
                bool suspectValid = suspect && !BodyHealth.Incapacitated(suspect) &&
                    !PrisonerCustody.Held(suspect);
                bool retaliate = suspectValid &&
                    Vector3.Distance(suspect.transform.position, transform.position) <= 35f &&
                    Vector3.Distance(retaliationOrigin, transform.position) <= 30f;
                if (retaliate)
                {
                    target = suspect;
                    if (Vector3.Distance(suspect.transform.position, transform.position) < 5f)
                        threats.Record(suspect, Time.time, 15f);
                }
                else
                {
                    // When a defence against a player-side target lapses, the local grudge is
                    // ended too.
                    if (HumanFactions.PlayerSide(target) && (!suspect || !retaliate))
                    {
                        EndLocalAggression();
                    }
                    threats.Clear();
                    selfDefending = false;
                    target = null;
                    navigation.Stop("Parado");
                    // Only recruits go back to following, and only if they were following before
                    // the defence.
                    following = resumeFollowing && Recruited;
                    resumeFollowing = false;
                }
            }
            if (NpcDialogue.Holds(Body))
            {
                navigation.Stop("Conversando");
                return;
            }
            // A started treatment takes the whole tick.
            if (TryAutoMedicine()) { return; }
            // Recruits opportunistically collect nearby useful loot as a free bonus task.
            if (Recruited && AutoPickup) { NativeRecruitPickup.Tick(Body, dt); }
            if (CombatPosture.Guard(Body)) { return; }
            // Orders run in place of the default behaviour. Base residents walk while doing orders
            // unless fighting.
            if (orders.Active)
            {
                if (BaseResident)
                {
                    navigation.Mode = orders.CombatTarget ?
                        MovementMode.Normal : MovementMode.Walk;
                }
                orders.Tick(dt); return;
            }
            // A target that is another squad agent and no longer an enemy is dropped, unless this
            // agent is defending itself.
            if (target && target.GetComponent<SquadAgent>() &&
                !BaseAI.IsEnemy(Body, target) && !selfDefending)
            {
                RangedCombat.Stop(Body);
                target = null;
                navigation.Stop("Parado");
            }
            // Targets that are deer, vegetation-faction animals, dead, incapacitated, held or
            // beyond 35 m are dropped.
            if (target && (HumanFactions.IsDeer(target) ||
                    target.GetFaction() == Character.Faction.AnimalsVeg ||
                    target.IsDead() || BodyHealth.Incapacitated(target) ||
                    PrisonerCustody.Held(target) ||
                    Vector3.Distance(target.transform.position, transform.position) > 35f))
            { RangedCombat.Stop(Body); target = null; navigation.Stop("Parado"); }
            // Unrecruited agents rescan for a target once per second.
            if (!Recruited && !target && Time.time >= worldFactionScan)
            {
                worldFactionScan = Time.time + 1f;
                target = NearestSquadTarget();
            }
            // Peaceful unrecruited agents without a target go straight to base or patrol
            // behaviour.
            if (!Recruited && !Hostile && !target) { TickPatrol(dt); return; }
            think -= dt; attack -= dt; followUpdate -= dt;
            // Hostile agents re-target only when the new one is more than 2 m closer. Example:
            // current at 10 m and candidate at 7.5 m switches, candidate at 8.5 m does not.
            if (think <= 0f)
            {
                // Targeting is a small handful of distance checks; recruits
                // re-decide often enough that defense, combat and the squad
                // all react as one to a single threat rather than staggering.
                think = Recruited ? 0.4f : 1f;
                if (Hostile && !selfDefending)
                {
                    Character found = NearestSquadTarget();
                    if (found && (!target || Vector3.Distance(found.transform.position, transform.position) + 2f <
                        Vector3.Distance(target.transform.position, transform.position)))
                    { target = found; followUpdate = 0f; }
                }
                // Idle or following recruits pick the nearest character within 18 m that
                // HumanBrain reports as a squad threat, and the leash starts from here.
                if (!target && Recruited && !StealthState.Enabled(Body) &&
                    !CombatPosture.Blocking(Body) &&
                    (!navigation.Active || following))
                {
                    NearbyCharacters.Collect(transform.position, 18f, perceptionCandidates);
                    target = perceptionCandidates.Where(IsAttackingSquad)
                        .OrderBy(c => (c.transform.position - transform.position).sqrMagnitude)
                        .FirstOrDefault();
                    if (target)
                    {
                        retaliationOrigin = transform.position;
                        combatWeaponSelected = false;
                    }
                }
            }
            // With no combat, no following and no movement, a recruit spends the tick on jobs if
            // one is running.
            if (!target && !following && !navigation.Active && Recruited &&
                Jobs.TickJobs(dt)) { return; }
            if (target)
            {
                // Resource jobs may be nearly complete on a stale movement tick.
                // Stop them the same frame combat/retaliation reaches armed work.
                StopJobs();
                if (Recruited && !combatWeaponSelected && !Body.InAttack())
                { combatWeaponSelected = CombatWeapon.Equip(Body); }
                // Unrecruited fighters stop matching patrol pace and move at Normal speed.
                if (!Recruited) { CatchingUpWithPatrol = false; navigation.Mode = MovementMode.Normal; }
                // Unrecruited agents, and recruits in ranged posture, hand the whole tick to
                // ranged combat when holding a ranged weapon.
                if (!Recruited || CombatPosture.Ranged(Body))
                {
                    if (RangedCombat.IsRanged(Body))
                    { RangedCombat.Tick(Body, target, navigation, dt); return; }
                }
                // CombatDirector may replace the target, so everything below uses the resolved
                // one.
                target = CombatDirector.Resolve(Body, target);
                if (Defense.Try(Body, target)) { navigation.Stop("Defendendo"); return; }
                if (CombatSpacing.Orbit(Body, target, navigation, dt)) { return; }
                // Within 2.2 m the agent stands, faces the target, defends if possible and attacks
                // at most every 0.15 s.
                if (Vector3.Distance(target.transform.position, transform.position) < 2.2f)
                {
                    navigation.Stop("Em combate");
                    Body.SetLookDir((target.transform.position - transform.position).normalized);
                    if (Defense.Try(Body, target)) { return; }
                    if (attack <= 0f)
                    {
                        // Recruits in melee posture do not swing while holding a ranged weapon.
                        if (!Recruited || CombatPosture.Ranged(Body) ||
                            !RangedCombat.IsRanged(Body))
                        {
                            attack = 0.15f;
                            Body.StartAttack(target, false);
                        }
                    }
                    return;
                }
                else if (followUpdate <= 0f)
                {
                    followUpdate = 1f;
                    navigation.Move(target.transform.position);
                }
            }
            else if (following && followUpdate <= 0f)
            {
                followUpdate = 1f;
                // Follow the surviving player; avoid self or corpse-target collapse.
                Player leader = Player.m_localPlayer;
                if (!leader || leader.IsDead())
                {
                    navigation.Stop("Aguardando sobrevivente");
                }
                else
                {
                    Vector3 owner = leader.transform.position;
                    // Follows the local player only beyond 4 m and stops inside that distance.
                    if (Vector3.Distance(transform.position, owner) > 4f)
                    {
                        navigation.Move(owner);
                    }
                    else
                    {
                        navigation.Stop("Parado");
                    }
                }
            }
            // Unrecruited agents that have lost their target fall back to base or patrol
            // behaviour.
            if (!target && !following && !Recruited) { TickPatrol(dt); return; }
            navigation.Tick(dt);
        }

        bool IsAttackingSquad(Character creature) => HumanBrain.SquadThreat(Body, creature);

        void RegisterPatrol()
        {
            // Agents with no group, or disabled agents, are not registered.
            if (worldGroup == "" || !isActiveAndEnabled) { return; }
            if (!patrolMembers.TryGetValue(worldGroup, out var members))
                patrolMembers[worldGroup] = members = new HashSet<SquadAgent>();
            members.Add(this);
        }
        void UnregisterPatrol()
        {
            if (!patrolMembers.TryGetValue(worldGroup, out var members)) { return; }
            members.Remove(this);
            // Removing empty sets keeps the lookups in RefreshWorldGroup and RegisterPatrol
            // meaningful.
            if (members.Count == 0) { patrolMembers.Remove(worldGroup); }
        }

        string worldGroup = "";

        internal bool CatchingUpWithPatrol { get; private set; }
        /// <summary>
        /// Re-keys membership under the new id and persists the group, slot and route origin. The
        /// group name is assigned only once per ZDO.
        /// </summary>
        public void AssignWorldGroup(string id, int slot, Vector3 origin)
        {
            UnregisterPatrol();
            worldGroup = id;
            worldSlot = slot;
            groupRefresh = 0f;
            RegisterPatrol();
            ZDO zdo = view.GetZDO();
            zdo.Set("vs_world_group", id);
            zdo.Set("vs_world_slot", slot);
            zdo.Set("vs_route_origin", origin);
            if (!zdo.GetBool("vs_name_grouped_v1", false))
                AssignUniqueGroupName(id, slot);
        }

        /// <summary>
        /// Collects names already used, compared case-insensitively. These come from loaded agents
        /// in the same group or base, and from base residents' and prisoners' stored attribute
        /// JSON. The picked group name avoids them.
        /// </summary>
        void AssignUniqueGroupName(string id, int slot)
        {
            ZDO zdo = view.GetZDO();
            string home = zdo.GetString("vs_base_home", "");
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (SquadAgent other in All)
            {
                if (!other || other == this || !other.Body || !other.view || !other.view.IsValid()) { continue; }
                ZDO otherZdo = other.view.GetZDO();
                if (otherZdo.GetString("vs_world_group", "") != id &&
                    (home == "" || otherZdo.GetString("vs_base_home", "") != home)) { continue; }
                string name = Individual.Of(other.Body)?.Data?.Name;
                if (!string.IsNullOrEmpty(name)) { used.Add(name); }
            }
            if (home != "" && FactionBases.Home(home) is { } homeSite)
            {
                foreach (string key in homeSite.Residents.Concat(homeSite.Prisoners))
                {
                    ZDO person = FactionBases.Data(key);
                    if (person == null || person == zdo) { continue; }
                    string raw = person.GetString("vs_attributes_v1", "");
                    if (raw == "") { continue; }
                    string name = JsonUtility.FromJson<Attributes>(raw)?.Name;
                    if (!string.IsNullOrEmpty(name)) { used.Add(name); }
                }
            }

            Individual holder = Individual.Of(Body);
            if (!holder) { return; }
            holder.AssignGroupName(NpcNames.Pick(id, slot, NpcAppearance.Ensure(Body, holder.Data?.Name), used));
            zdo.Set("vs_name_grouped_v1", true);
        }

        void LoadWorldGroup()
        {
            UnregisterPatrol();
            // Reads the persisted group and slot back after a reload and re-registers.
            worldGroup = view.GetZDO().GetString("vs_world_group", "");
            worldSlot = view.GetZDO().GetInt("vs_world_slot", 0);
            groupRefresh = 0f;
            RegisterPatrol();
        }

        readonly List<SquadAgent> groupmates = new List<SquadAgent>();
        float groupRefresh, groupWait;
        int worldSlot;
        /// <summary>
        /// Once per second it rebuilds the list of fit, unrecruited, same-faction members and sorts
        /// them by slot. The lowest slot leads, or this agent when the list is empty. A change of
        /// leader stops current movement and travel state.
        /// </summary>
        void RefreshWorldGroup()
        {
            if (Time.time < groupRefresh) { return; }
            groupRefresh = Time.time + 1f;
            groupmates.Clear();
            if (patrolMembers.TryGetValue(worldGroup, out var members))
            {
                foreach (SquadAgent agent in members)
                {
                    if (agent && agent.Body && !agent.Recruited && !agent.Body.IsDead() &&
                        !BodyHealth.Incapacitated(agent.Body) &&
                        !PrisonerCustody.Held(agent.Body) && agent.FactionId == FactionId)
                    {
                        groupmates.Add(agent);
                    }
                }
            }
            // Example: slots 2, 0 and 1 sort to 0, 1, 2, so the slot-0 agent leads.
            groupmates.Sort((a, b) => a.worldSlot.CompareTo(b.worldSlot));
            SquadAgent leader = groupmates.Count > 0 ? groupmates[0] : this;
            if (groupLeader != leader) { navigation.Stop("Parado"); travelling = false; CatchingUpWithPatrol = false; }
            groupLeader = leader;
        }

        void MirrorRoute(SquadAgent leader)
        {
            // Skipped when the leader has fewer than 2 points or the count and index already
            // match. Positions are not compared.
            if (leader.route.Count < 2 || (route.Count == leader.route.Count && routeIndex == leader.routeIndex))
            { return; }
            route.Clear();
            route.AddRange(leader.route);
            routeIndex = leader.routeIndex;
            ZDO zdo = view.GetZDO();
            zdo.Set("vs_route_revision", 1);
            zdo.Set("vs_route_count", route.Count);
            zdo.Set("vs_route_index", routeIndex);
            for (int i = 0; i < route.Count; i++)
            {
                zdo.Set("vs_route_" + i, route[i]);
            }
        }

        SquadAgent groupLeader;
        float groupFollowRefresh;
        /// <summary>
        /// Returns true when group logic handled the tick. The leader pauses up to 8 s while any
        /// mate is over 10 m away. groupWait resets only when all mates are close, so after 8 s it
        /// walks on. Followers mirror the leader's route and move into formation.
        /// </summary>
        bool TickWorldGroup(float dt)
        {
            if (worldGroup == "") { CatchingUpWithPatrol = false; return false; }
            RefreshWorldGroup();
            if (!groupLeader || !groupLeader.Body || groupLeader.Recruited ||
                groupLeader.Body.IsDead() || BodyHealth.Incapacitated(groupLeader.Body) ||
                PrisonerCustody.Held(groupLeader.Body))
            { groupRefresh = 0f; CatchingUpWithPatrol = false; return false; }
            if (groupmates.Count < 2) { CatchingUpWithPatrol = false; return false; }
            if (groupLeader == this)
            {
                bool partnerAway = false;
                foreach (SquadAgent mate in groupmates)
                {
                    if (mate && mate.Body && mate != this && !mate.Recruited && !mate.Body.IsDead() &&
                        !BodyHealth.Incapacitated(mate.Body) && !PrisonerCustody.Held(mate.Body) &&
                        Vector3.Distance(mate.transform.position, transform.position) > 10f)
                    { partnerAway = true; break; }
                }
                if (partnerAway)
                {
                    groupWait += dt;
                    if (groupWait < 8f)
                    {
                        Body.SetMoveDir(Vector3.zero); Body.SetRun(false);
                        return true;
                    }
                }
                else groupWait = 0f;
                return false;
            }
            MirrorRoute(groupLeader);
            groupFollowRefresh -= dt;
            float gap = Vector3.Distance(transform.position, groupLeader.transform.position);
            // Hysteresis: catching up starts beyond 8 m and ends within 4 m. Example: at 6 m the
            // current state is kept.
            CatchingUpWithPatrol = CatchingUpWithPatrol ? gap > 4f : gap > 8f;
            if (CatchingUpWithPatrol) { navigation.Mode = MovementMode.Normal; }
            // Within 3 m the follower simply holds position.
            if (gap < 3f) { navigation.Stop("Com a patrulha"); return true; }
            if (groupFollowRefresh <= 0f)
            {
                groupFollowRefresh = 0.8f;
                // IndexOf returns -1 when this agent was filtered out, and Max then gives
                // formation slot 1.
                Vector3 offset = FormationMath.Offset(Mathf.Max(1, groupmates.IndexOf(this)));
                Vector3 spot = groupLeader.transform.position +
                    Quaternion.Euler(0f, groupLeader.transform.eulerAngles.y, 0f) * offset;
                // Snaps the formation spot to a surface within 4 m below a point 1.5 m above it.
                if (Physics.Raycast(spot + Vector3.up * 1.5f, Vector3.down, out RaycastHit ground, 4f,
                        LayerMask.GetMask("terrain", "piece", "static_solid"), QueryTriggerInteraction.Ignore))
                { spot = ground.point; }
                navigation.Move(spot);
            }
            navigation.Tick(dt);
            return true;
        }
        void AlertWorldGroup(Character attacker)
        {
            // Only unrecruited group members alert others. Siblings must share the group and
            // faction, be fit and free, and stand within 20 m.
            if (Recruited || worldGroup == "") { return; }
            foreach (SquadAgent agent in All)
            {
                if (!agent || agent == this || agent.Recruited ||
                    BodyHealth.Incapacitated(agent.Body) ||
                    PrisonerCustody.Held(agent.Body) ||
                    agent.FactionId != FactionId ||
                    agent.worldGroup != worldGroup ||
                    Vector3.Distance(agent.transform.position, transform.position) >= 20f) { continue; }
                // Move only the loaded sibling into a real combat reaction; do
                // not restart the patrol graph or manufacture missing ZDOs.
                agent.ReactToAttackCore(attacker, false);
            }
        }
    }
}
