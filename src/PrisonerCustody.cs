/*
 * Records custody in networked object data. The captive stores its cell's id under the anchor key
 * plus the cell's token, and the cell stores the captive's id, so a link can be recovered from
 * either side. Place writes this link when a carrier sets a carried body into a free cell or bed,
 * and Release removes it. On the owning client, FixedUpdate keeps the captive still and at its
 * cell or bed every physics tick. PrisonBed keeps a list of enabled cells and matches captives to
 * them by token, stored id or anchor.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimSquad
{
    // Keeps a captive inside its cell or bed.
    public sealed class PrisonerCustody : MonoBehaviour
    {
        /// <summary>
        /// Key on the captive's data that holds its cell's id. PrisonBed reads the same key through
        /// the literal string.
        /// </summary>
        const string Anchor = "vs_prison_anchor";

        Humanoid body;
        ZNetView view;
        /// <summary>
        /// Id of the cell the captive was last placed into. When the current anchor differs,
        /// FixedUpdate places the captive once and records the new id here.
        /// </summary>
        ZDOID cellPose = ZDOID.None;

        void Awake()
        {
            body = GetComponent<Humanoid>();
            view = GetComponent<ZNetView>();
        }

        public static bool Held(Character actor)
        {
            var view = actor ? actor.GetComponent<ZNetView>() : null;
            return view && view.IsValid() && HeldData(view.GetZDO());
        }
        /// <summary>
        /// Held means not flagged as detached and linked by either an anchor id or a non-empty
        /// token, so a token alone still counts.
        /// </summary>
        public static bool HeldData(ZDO data)
        {
            return data != null && !data.GetBool("vs_prison_detached", false)
                && (data.GetZDOID(Anchor) != ZDOID.None
                || data.GetString("vs_prison_token", "") != "");
        }

        /// <summary>
        /// Same as Held, but excludes bodies whose data sets the NPC custody flag.
        /// </summary>
        public static bool PlayerHeld(Character actor)
        {
            var view = actor ? actor.GetComponent<ZNetView>() : null;
            return view && view.IsValid() && HeldData(view.GetZDO())
                && !view.GetZDO().GetBool("vs_npc_custody", false);
        }

        /// <summary>
        /// Puts the carrier's passenger into the bed. It returns false without writing anything
        /// when there is no passenger, the passenger is squad-controlled, or the bed is invalid or
        /// occupied. It also returns false when the bed or passenger is not owned here.
        /// </summary>
        public static bool Place(Humanoid carrier, PrisonBed bed)
        {
            var handling = BodyHealth.Of(carrier);
            var passenger = handling ? handling.Passenger : null;
            var bedView = bed ? bed.GetComponent<ZNetView>() : null;
            if (!passenger || passenger.SquadControlled || !bedView || !bedView.IsValid() || bed.Occupied) return false;
            // Ownership is requested and then checked again, because the writes below need the
            // bed's data owned locally.
            if (!bedView.IsOwner()) bedView.ClaimOwnership();
            if (!bedView.IsOwner()) return false;
            var view = passenger.GetComponent<ZNetView>();
            if (!view || !view.IsValid() || !view.IsOwner()) return false;
            // The drop is required, because FixedUpdate releases any held captive that still has a
            // carrier.
            handling.Drop();
            passenger.GetComponent<SquadAgent>()?.Stop();
            // Writes a fresh link and clears any detached flag and released-from id left by an
            // earlier release.
            view.GetZDO().Set(Anchor, bedView.GetZDO().m_uid);
            view.GetZDO().Set("vs_prison_token", bed.Token());
            view.GetZDO().Set("vs_prison_detached", false);
            view.GetZDO().Set("vs_prison_released_from", ZDOID.None);
            bedView.GetZDO().Set("vs_prisoner", view.GetZDO().m_uid);
            if (!passenger.GetComponent<PrisonerCustody>()) passenger.gameObject.AddComponent<PrisonerCustody>();
            var cell = bed.GetComponent<WoodenCell>();
            if (cell)
            {
                // In a wooden cell the body goes to the inside point and cellPose is set, so
                // FixedUpdate does not repeat the placement. A plain bed must accept the body, or
                // the link is rolled back with no reward.
                passenger.PlaceInCell(cell.Inside, cell.transform.rotation);
                passenger.GetComponent<PrisonerCustody>().cellPose = bedView.GetZDO().m_uid;
            }
            else if (!passenger.PlaceInBed(bed.GetComponent<Bed>()))
            {
                Release(passenger.Body, null, false);
                return false;
            }
            view.GetZDO().Set("vs_npc_custody", false);
            // Capture credit and respawn bookkeeping happen only after placement has succeeded.
            HumanReputation.Capture(carrier, passenger, true);
            EncounterRespawns.Departure(passenger.Body);
            return true;
        }

        /// <summary>
        /// Detaches a captive. With reward true, a liberator and a found bed, the liberator is
        /// charged a crime worth 10 at the bed and gets release reputation.
        /// </summary>
        public static void Release(Character patient, Humanoid liberator = null, bool reward = true)
        {
            var view = patient ? patient.GetComponent<ZNetView>() : null;
            if (!view || !view.IsValid()) return;
            var bed = PrisonBed.Find(patient);
            if (reward && bed && liberator) FactionBases.Crime(liberator, bed.gameObject, 10);
            view.GetZDO().Set("vs_npc_custody", false);
            var anchor = view.GetZDO().GetZDOID(Anchor);
            // Falls back to the bed's own id when the captive has lost its anchor.
            if (anchor == ZDOID.None && bed) anchor = bed.GetComponent<ZNetView>().GetZDO().m_uid;
            // The detached flag and empty token are written before the no-anchor return, so even
            // an unlinked body stops counting as held.
            view.GetZDO().Set("vs_prison_detached", true);
            view.GetZDO().Set("vs_prison_token", "");
            if (anchor == ZDOID.None) return;
            var anchorData = ZDOMan.instance.GetZDO(anchor);
            // A bed found through Find takes priority over a scene lookup of the anchor id.
            var anchored = bed ? bed.gameObject : (ZNetScene.instance ? ZNetScene.instance.FindInstance(anchor) : null);
            var cell = anchored ? anchored.GetComponent<WoodenCell>() : null;
            // The cell's prisoner id is cleared only if it still names this captive, so a cell
            // already bound to someone else keeps its link.
            if (anchorData != null && anchorData.GetZDOID("vs_prisoner") == view.GetZDO().m_uid)
                anchorData.Set("vs_prisoner", ZDOID.None);
            view.GetZDO().Set(Anchor, ZDOID.None);
            // Occupied passes whether this id matches the cell into PrisonLinkRules.Restore.
            view.GetZDO().Set("vs_prison_released_from", anchor);
            BodyHealth.Of(patient)?.LeaveCustodyBed();
            var custody = patient.GetComponent<PrisonerCustody>();
            if (custody) custody.cellPose = ZDOID.None;
            // A captive that is alive and not fatally hurt is moved to the entrance of the wooden
            // cell it leaves.
            if (cell && !patient.IsDead() && BodyHealth.Of(patient)?.State.Fatal != true)
                BodyHealth.Of(patient)?.PlaceInCell(cell.Entrance, cell.transform.rotation);
            if (reward) HumanReputation.Release(liberator, patient);
            if (!patient.IsDead() && BodyHealth.Of(patient)?.State.Fatal != true && patient is Humanoid person)
                EncounterRespawns.Return(person);
            // Freed bodies stand up.
            var animator = patient.GetComponentInChildren<Animator>();
            // Unity logs a warning when a missing animator parameter is set, so sitting is cleared
            // only when the animator declares it.
            if (animator)
                foreach (var parameter in animator.parameters)
                    if (parameter.name == "sitting") animator.SetBool("sitting", false);
        }

        /// <summary>
        /// Does nothing unless the plugin is ready and this client owns a live, held body.
        /// </summary>
        void FixedUpdate()
        {
            if (!Plugin.Ready || !view || !view.IsValid() || !view.IsOwner()
                || !Held(body) || body.IsDead()) return;
            // A captive that is being carried leaves custody.
            var handlingHealth = BodyHealth.Of(body);
            if (handlingHealth && handlingHealth.Carrier)
            {
                Release(body, null, false);
                return;
            }
            // The anchor id is read first, and the live-bed check below may replace it.
            var pose = view.GetZDO().GetZDOID(Anchor);
            // Movement, running, ranged attacks and defense are cleared every tick, overriding
            // input from anywhere else.
            body.SetMoveDir(Vector3.zero);
            body.SetRun(false);
            // Custody suspends every action, not only movement.
            RangedCombat.Stop(body);
            GetComponent<Defense>()?.Release();
            var anchored = ZNetScene.instance ? ZNetScene.instance.FindInstance(pose) : null;
            var liveBed = PrisonBed.Find(body);
            // A bed found by token or stored id overrides the anchor and rebinds the captive,
            // which repairs a stale anchor id.
            if (liveBed) { anchored = liveBed.gameObject; pose = liveBed.GetComponent<ZNetView>().GetZDO().m_uid; liveBed.Bind(body); }
            // If the anchored object is not loaded, or RegionLoadingGuard is holding the body, the
            // body is not moved this tick.
            if (!anchored || RegionLoadingGuard.Holding(body)) return;
            var cell = anchored.GetComponent<WoodenCell>();
            if (cell)
            {
                var handling = BodyHealth.Of(body);
                if (!handling) return;
                // Places the captive only when the cell has changed, for example on the first tick
                // or after a bind to another cell.
                if (cellPose != pose)
                {
                    handling.PlaceInCell(cell.Inside, cell.transform.rotation);
                    cellPose = pose;
                }
                if (handling.State.Down) handling.KeepInCell(cell);
                // A standing captive is held at the cell's inside point.
                if (!handling.State.Down && (transform.position - cell.Inside).sqrMagnitude > 0.04f)
                {
                    transform.position = cell.Inside;
                    var physicsBody = GetComponent<Rigidbody>();
                    if (physicsBody)
                    {
                        physicsBody.position = cell.Inside;
                        if (!physicsBody.isKinematic) physicsBody.linearVelocity = Vector3.zero;
                    }
                }
                return;
            }
            var health = BodyHealth.Of(body);
            var bed = anchored.GetComponent<Bed>();
            // In a plain bed, the captive is put back only when its rest bed is a different bed.
            if (health && bed && health.RestBed != bed) health.PlaceInBed(bed);
        }
    }

    // Jail bed component; finds its prisoner by anchor or token.
    public sealed class PrisonBed : MonoBehaviour
    {
        /// <summary>
        /// Every enabled PrisonBed, kept current by OnEnable and OnDisable. Find scans this list in
        /// order.
        /// </summary>
        public static readonly List<PrisonBed> All = new List<PrisonBed>();
        void OnEnable() { if (!All.Contains(this)) All.Add(this); }
        void OnDisable() { All.Remove(this); }

        /// <summary>
        /// Creates the token on first use as a 32-digit hex GUID, but only the owner can write it.
        /// A non-owner gets an empty string until the owner has made one.
        /// </summary>
        public string Token()
        {
            var view = GetComponent<ZNetView>();
            if (!view || !view.IsValid()) return "";
            var token = view.GetZDO().GetString("vs_cell_token", "");
            if (token == "" && view.IsOwner())
            {
                token = Guid.NewGuid().ToString("N");
                view.GetZDO().Set("vs_cell_token", token);
            }
            return token;
        }

        /// <summary>
        /// Returns the first listed bed that matches the captive by token, by the bed's prisoner
        /// id, or by the captive's anchor id. An empty token never matches.
        /// </summary>
        public static PrisonBed Find(Character patient)
        {
            var view = patient ? patient.GetComponent<ZNetView>() : null;
            if (!view || !view.IsValid()) return null;
            var zdo = view.GetZDO();
            var token = zdo.GetString("vs_prison_token", "");
            foreach (var bed in All)
            {
                if (!bed) continue;
                var bedView = bed.GetComponent<ZNetView>();
                if (!bedView || !bedView.IsValid()) continue;
                if ((token != "" && bedView.GetZDO().GetString("vs_cell_token", "") == token)
                    || bedView.GetZDO().GetZDOID("vs_prisoner") == zdo.m_uid
                    || zdo.GetZDOID("vs_prison_anchor") == bedView.GetZDO().m_uid)
                    return bed;
            }
            return null;
        }

        // Links the prisoner and this cell both ways while both are owned here.
        public void Bind(Character patient)
        {
            // Refuses detached or carried captives, so a released or carried body is never linked
            // again here.
            var view = GetComponent<ZNetView>();
            var victim = patient ? patient.GetComponent<ZNetView>() : null;
            if (!view || !view.IsValid() || !view.IsOwner() || !victim || !victim.IsValid() || !victim.IsOwner()
                || victim.GetZDO().GetBool("vs_prison_detached", false)
                || BodyHealth.Of(patient)?.Carrier) return;
            victim.GetZDO().Set("vs_prison_anchor", view.GetZDO().m_uid);
            victim.GetZDO().Set("vs_prison_token", Token());
            view.GetZDO().Set("vs_prisoner", victim.GetZDO().m_uid);
        }

        /// <summary>
        /// Occupied when a live squad agent is linked here. It is also occupied when the stored
        /// prisoner id names a body that is neither carried nor detached and is alive and either
        /// anchored to this cell or relinked below.
        /// </summary>
        public bool Occupied
        {
            get
            {
                var view = GetComponent<ZNetView>();
                if (!view || !view.IsValid()) return false;
                if (Occupant()) return true;
                var prisoner = view.GetZDO().GetZDOID("vs_prisoner");
                if (prisoner == ZDOID.None) return false;
                var body = ZDOMan.instance.GetZDO(prisoner);
                if (body == null) return true; // remote data may not have streamed yet
                var cell = view.GetZDO().m_uid;
                var prisonerAnchor = body.GetZDOID("vs_prison_anchor");
                var instance = ZNetScene.instance ? ZNetScene.instance.FindInstance(prisoner) : null;
                bool carried = instance && BodyHealth.Of(instance.GetComponent<Character>())?.Carrier != null;
                if (carried || body.GetBool("vs_prison_detached", false)) return false;
                // Missing health data reads as 1, which counts as alive.
                bool alive = body.GetFloat("health", 1f) > 0f;
                // Restore a lost link to a nearby prisoner while this cell is owned here.
                if (PrisonLinkRules.Restore(prisonerAnchor == ZDOID.None,
                    body.GetZDOID("vs_prison_released_from") == cell,
                    (body.GetPosition() - transform.position).sqrMagnitude <= 16f,
                    alive, carried) && view.IsOwner())
                {
                    // Relinking happens only on the owner. The 16 in the squared-distance check
                    // means the body is within 4 units of the cell.
                    body.Set("vs_prison_anchor", cell);
                    body.Set("vs_prison_token", Token());
                    return alive;
                }
                // Otherwise the cell is occupied only by a live body anchored to this exact cell.
                return alive && prisonerAnchor == cell;
            }
        }

        /// <summary>
        /// Scans all squad agents for the first one that is alive, uncarried and not detached, and
        /// is anchored here or holds this cell's token. It rebinds that agent as a side effect and
        /// returns its health component, or null.
        /// </summary>
        public BodyHealth Occupant()
        {
            var view = GetComponent<ZNetView>();
            if (!view || !view.IsValid()) return null;
            var cell = view.GetZDO().m_uid;
            foreach (var agent in SquadAgent.All)
            {
                // A dead prisoner does not occupy the cell.
                if (!agent || agent.Body.IsDead()) continue;
                if (BodyHealth.Of(agent.Body)?.Carrier) continue;
                var agentView = agent.GetComponent<ZNetView>();
                if (!agentView || !agentView.IsValid()
                    || agentView.GetZDO().GetBool("vs_prison_detached", false)) continue;
                // With an empty cell token only the anchor id can match, because the check below
                // skips agents when the token is empty.
                var token = view.GetZDO().GetString("vs_cell_token", "");
                if (agentView.GetZDO().GetZDOID("vs_prison_anchor") != cell
                    && (token == "" || token != agentView.GetZDO().GetString("vs_prison_token", ""))) continue;
                // Republish the full link for the live captive.
                Bind(agent.Body);
                return BodyHealth.Of(agent.Body);
            }
            return null;
        }
    }
}
