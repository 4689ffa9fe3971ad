/*
 * Keeps a six-part health model for one character, saves it as JSON in the player's custom data or
 * in the network ZDO, and writes it back as the game's single health value. It also owns the body
 * states that follow from that model: lying in a bed (tracked in a static bed-to-occupant
 * registry), being carried by another BodyHealth, lying on the ground through a physics proxy, and
 * playing dead. Update runs only on the network owner; it advances recovery, decides playing dead,
 * leaves beds, clears movement, saves every two seconds and then calls Pose. LateUpdate re-applies
 * bed, carry and ground placement after animation. Each pose snapshots the animator, collider,
 * rigidbody and root bone when it begins and restores that snapshot when it ends, so every
 * Begin/End pair must stay matched.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimSquad {
public sealed class BodyHealth : MonoBehaviour {
    /// <summary>
    /// One entry per collider under the bed, recording whether collision with the body's own
    /// collider was already ignored before the bed pose, so EndBedPose can put each pair back
    /// exactly as it was.
    /// </summary>
    private readonly List<BedCollision> bedCollisions = new List<BedCollision>();
    private sealed class BedCollision {
        public Collider Other;
        public bool Ignored;
    }
    /// <summary>
    /// True only between a successful BeginBedPose and EndBedPose; the bed-prefixed fields below
    /// hold the pre-bed animator, gravity, collider and capsule values that EndBedPose restores.
    /// </summary>
    private bool bedPose;
    private bool bedGravity;
    private bool bedColliderEnabled;
    private bool bedAnimatorEnabled;
    private float bedAnimatorSpeed;
    private Collider bedCollider;
    /// <summary>
    /// Trigger child created only when the body's collider is not a capsule.
    /// </summary>
    private GameObject bedSelection;
    private CapsuleCollider bedCapsule;
    private int bedCapsuleDirection;
    private Vector3 bedCapsuleCenter;
    private float bedCapsuleHeight;
    private float bedCapsuleRadius;
    public Humanoid Body;
    /// <summary>
    /// Replaced wholesale by the loaded JSON in Start when a stored value has exactly six parts.
    /// </summary>
    public HealthState State = new HealthState();
    /// <summary>
    /// Save compares State against this snapshot and skips writing when nothing changed since the
    /// last capture.
    /// </summary>
    private readonly HealthSaveSnapshot savedHealth = new HealthSaveSnapshot();
    private ZNetView view;
    /// <summary>
    /// Seconds accumulated since the last periodic save; Update saves and resets it at two seconds.
    /// </summary>
    private float save;
    /// <summary>
    /// Carrier and Passenger are a mirrored pair: Carry sets both ends and Drop clears both.
    /// </summary>
    public BodyHealth Carrier;
    public BodyHealth Passenger;
    private Animator animator;
    private Quaternion rotation;
    private float animationSpeed;
    /// <summary>
    /// True while rotation, restPosition, animationSpeed and animatorEnabled hold a valid snapshot
    /// and the root bone is being overridden.
    /// </summary>
    private bool posed;
    private const string Key = "vs_body_health_v1";
    /// <summary>
    /// Makes the fatal log entry appear once per component instance.
    /// </summary>
    private bool fatalReported;
    private Transform poseRoot;
    private Vector3 restPosition;
    /// <summary>
    /// Rest position lowered so the root bone sits about 0.25 above the transform origin, used by
    /// the fallback lying pose.
    /// </summary>
    private Vector3 downPosition;
    private bool animatorEnabled;
    /// <summary>
    /// Patient collider and kinematic state saved by Carry and restored by Drop.
    /// </summary>
    private bool colliderWasEnabled;
    private bool kinematic;
    private Collider capsule;
    private ShoulderRagdoll shoulder;
    /// <summary>
    /// True for a non-prison bed only.
    /// </summary>
    public static bool IsResting(Character body) { BodyHealth health = Of(body); return health && health.RestBed && !health.CustodyBed; }
    /// <summary>
    /// Releases sailing, stops any playing dead, detaches an able player from a chair, then leaves
    /// a non-prison bed if policy allows.
    /// </summary>
    public static void WakeForCommand(Character body) {
        StrategicSailing.ReleaseForOrder(body);
        RiseForOrder(body);
        if (body is Player player && !Incapacitated(body) && !PrisonerCustody.Held(body)) {
            Transform attach = player.GetAttachPoint();
            if (player.IsAttached() && attach && attach.GetComponentInParent<Chair>()) player.AttachStop();
        }
        BodyHealth health = Of(body);
        if (health && !health.CustodyBed && BedRestPolicy.CanWake(health.RestBed, health.State.Down)) health.LeaveBed();
    }
    /// <summary>
    /// Two-second countdown started by BeginWake; while above zero the body counts as Disabled and
    /// reports the getting-up status.
    /// </summary>
    private float wakeVisual;
    /// <summary>
    /// The carry pose is deferred to a later frame; carryFrame is the first frame it may start.
    /// </summary>
    private bool carryPending;
    private int carryFrame;
    /// <summary>
    /// Next unscaled time for the below-ground check, so it runs at most once per second.
    /// </summary>
    private float lostHeightCheck;
    private DownedBodyProxy groundProxy;
    private bool floorHeld;
    private bool originalGravity;
    private bool originalCollider;
    /// <summary>
    /// Set when the ground proxy cannot be built or is rejected; stays set until RescuePosition
    /// clears it.
    /// </summary>
    private bool groundFailed;
    private float groundRetry;
    private float nextHideRefresh;
    /// <summary>
    /// Each renderer's original forceRenderingOff value, restored by EndGround.
    /// </summary>
    private readonly Dictionary<Renderer, bool> hiddenBody = new Dictionary<Renderer, bool>();
    private readonly List<Renderer> groundRenderers = new List<Renderer>();
    /// <summary>
    /// Reused buffer for the nearby scan in StayDown.
    /// </summary>
    private readonly List<Character> deadNearby = new List<Character>();
    public Bed RestBed;
    /// <summary>
    /// Shared by all instances. Entries can outlive their occupant, so every lookup also checks
    /// that the occupant still names this bed as RestBed.
    /// </summary>
    private static readonly Dictionary<Bed, BodyHealth> beds = new Dictionary<Bed, BodyHealth>();
    public static BodyHealth BedOccupant(Bed bed) {
        return bed && beds.TryGetValue(bed, out BodyHealth health) && health && health.RestBed == bed ? health : null;
    }
    /// <summary>
    /// When the body is already posed (lying or carried), the animator is frozen at speed 0, so the
    /// bed snapshot is taken from the values captured before that pose. Example: a downed body with
    /// captured speed 1 stores 1 here, not 0. Without an animator the method returns early and
    /// leaves bedPose false, which PlaceInBed checks.
    /// </summary>
    private void BeginBedPose() {
        if (!VisualRoot()) return;
        bedAnimatorEnabled = posed ? animatorEnabled : animator.enabled;
        bedAnimatorSpeed = posed ? animationSpeed : animator.speed;
        if (posed) {
            poseRoot.localRotation = rotation;
            poseRoot.localPosition = restPosition;
            animator.enabled = animatorEnabled;
            animator.speed = animationSpeed;
            posed = false;
        }
        Plugin.Instance?.HaltForCarry(Body);
        StealthState.Set(Body, false);
        CombatReset.Stop(Body, animator);
        // Reads the private m_visual field by reflection and clears its local tilt so the bed
        // animation starts from an upright visual.
        GameObject visual = AccessTools.Field(typeof(Character), "m_visual").GetValue(Body) as GameObject;
        if (visual && visual.transform != transform) visual.transform.localRotation = Quaternion.identity;
        animator.enabled = true;
        // Falls back to speed 1 when the stored speed is zero or negative, since a stopped
        // animator would not play the bed animation.
        animator.speed = bedAnimatorSpeed > 0f ? bedAnimatorSpeed : 1f;
        wakeVisual = 0f;
        Rigidbody body = GetComponent<Rigidbody>();
        if (body) { bedGravity = body.useGravity; body.useGravity = false; }
        bedCollider = GetComponent<Collider>();
        if (bedCollider) { bedColliderEnabled = bedCollider.enabled; bedCollider.enabled = true; }
        // A capsule is reshaped to lie flat: direction 2 is the Z axis, giving a 2 m long, 0.3 m
        // radius capsule centred 0.35 m up; its original shape is kept for EndBedPose.
        bedCapsule = bedCollider as CapsuleCollider;
        if (bedCapsule) {
            bedCapsuleDirection = bedCapsule.direction;
            bedCapsuleCenter = bedCapsule.center;
            bedCapsuleHeight = bedCapsule.height;
            bedCapsuleRadius = bedCapsule.radius;
            bedCapsule.direction = 2;
            bedCapsule.center = new Vector3(0f, 0.35f, 0f);
            bedCapsule.height = 2f;
            bedCapsule.radius = .3f;
        } else {
            bedSelection = new GameObject("VS_BedOccupant");
            bedSelection.transform.SetParent(transform, false);
            bedSelection.AddComponent<BedOccupantHit>();
            BoxCollider box = bedSelection.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.center = new Vector3(0f, .35f, 0f); box.size = new Vector3(1f, 1f, 2.2f);
        }
        bedPose = true;
    }
    /// <summary>
    /// Runs every frame from Pose and LateUpdate, snapping the transform and rigidbody to the bed's
    /// spawn point and keeping attach_bed set on both the network-synced and the local animator.
    /// </summary>
    private void ApplyBedPose() {
        if (!RestBed || !bedPose || !animator) return;
        // Collisions with the bed are ignored only while the list is empty, so the original ignore
        // flags are recorded once per bed pose.
        if (bedCollider && bedCollisions.Count == 0) {
            foreach (Collider other in RestBed.GetComponentsInChildren<Collider>()) if (other && other != bedCollider) { bedCollisions.Add(new BedCollision { Other = other, Ignored = Physics.GetIgnoreCollision(bedCollider, other) }); Physics.IgnoreCollision(bedCollider, other, true); }
        }
        Transform spawn = RestBed.m_spawnPoint ? RestBed.m_spawnPoint : RestBed.transform;
        transform.SetPositionAndRotation(spawn.position, spawn.rotation);
        Rigidbody body = GetComponent<Rigidbody>();
        if (body) { body.useGravity = false; body.position = spawn.position; body.rotation = spawn.rotation; if (!body.isKinematic) { body.linearVelocity = Vector3.zero; body.angularVelocity = Vector3.zero; } }
        animator.enabled = true; animator.speed = bedAnimatorSpeed > 0f ? bedAnimatorSpeed : 1f;
        ZSyncAnimation net = GetComponent<ZSyncAnimation>(); if (net) net.SetBool("attach_bed", true);
        animator.SetBool("attach_bed", true);
    }
    /// <summary>
    /// Reverses BeginBedPose and does nothing unless bedPose is set.
    /// </summary>
    private void EndBedPose(Bed previous, bool reposition) {
        if (!bedPose) return;
        bedPose = false;
        // Destroy takes effect only at the end of the frame, so the trigger is deactivated first
        // to stop it being hit in the meantime.
        if (bedSelection) { bedSelection.SetActive(false); Destroy(bedSelection); } bedSelection = null;
        if (animator) {
            ZSyncAnimation net = GetComponent<ZSyncAnimation>(); if (net) net.SetBool("attach_bed", false);
            animator.SetBool("attach_bed", false); animator.enabled = bedAnimatorEnabled; animator.speed = bedAnimatorSpeed;
        }
        if (bedCapsule) { bedCapsule.direction = bedCapsuleDirection; bedCapsule.center = bedCapsuleCenter; bedCapsule.height = bedCapsuleHeight; bedCapsule.radius = bedCapsuleRadius; }
        bedCapsule = null;
        if (bedCollider) {
            // Each pair goes back to its recorded flag rather than to false, keeping ignores that
            // existed before the bed.
            foreach (BedCollision pair in bedCollisions) if (pair.Other) Physics.IgnoreCollision(bedCollider, pair.Other, pair.Ignored);
            bedCollider.enabled = bedColliderEnabled;
        }
        bedCollisions.Clear();
        Rigidbody body = GetComponent<Rigidbody>();
        if (body) { body.useGravity = bedGravity; if (!body.isKinematic) { body.linearVelocity = Vector3.zero; body.angularVelocity = Vector3.zero; } }
        // Only a conscious, uncarried body is moved off the bed.
        if (previous && reposition && !State.Down && !Carrier) {
            Transform exit = previous.m_spawnPoint ? previous.m_spawnPoint : previous.transform;
            // Tries a point 1.25 m to the right of the spawn, casting 4 m down from 1.5 m above
            // it. It accepts a floor with normal y above 0.5 that is not part of a bed and stands
            // 0.1 m above it; otherwise it uses 0.5 m above the spawn point.
            Vector3 beside = exit.position + exit.right * 1.25f;
            if (Physics.Raycast(beside + Vector3.up * 1.5f, Vector3.down, out RaycastHit floor, 4f, LayerMask.GetMask("terrain", "piece", "static_solid"), QueryTriggerInteraction.Ignore) && floor.normal.y > .5f && !floor.collider.GetComponentInParent<Bed>()) beside = floor.point + Vector3.up * .1f;
            else beside = exit.TransformPoint(new Vector3(0f, .5f, 0f));
            transform.position = beside; if (body) body.position = beside;
        }
    }
    /// <summary>
    /// Returns false when BedRestPolicy refuses waking, for example while still down.
    /// </summary>
    public bool GetOutOfBed() {
        if (!BedRestPolicy.CanWake(RestBed, State.Down)) return false;
        LeaveBed();
        return true;
    }
    public Inventory OwnedInventory { get; private set; }
    /// <summary>
    /// The local player, or a character whose SquadAgent is recruited.
    /// </summary>
    public bool SquadControlled => Body ? Body == Player.m_localPlayer || GetComponent<SquadAgent>()?.Recruited == true : false;
    public bool Disabled => LyingDown || Carrier || wakeVisual > 0f;
    public string Status {
        get {
            if (State.Fatal) return "Morto";
            // Bed statuses apply only while the region is not loading; a prison bed adds the
            // prisoner label, and coma takes priority over unconscious.
            if (!RegionLoadingGuard.Holding(Body) && RestBed) return CustodyBed ? State.Coma ? "Coma • Prisioneiro" : State.Down ? "Inconsciente • Prisioneiro" : "Prisioneiro" : State.Coma ? "Coma • Cama" : State.Down ? "Inconsciente • Cama" : "Descansando na cama";
            if (RegionLoadingGuard.Holding(Body)) return "Carregando área";
            // Checked in order: carried, getting up, playing dead, coma, down, prisoner, bleeding,
            // any part below 99.9, and otherwise conscious.
            return Carrier ? "Sendo carregado" : wakeVisual > 0f ? "Levantando" : PlayingDead ? "Fingindo de morto" : State.Coma ? "Coma" : State.Down ? "Inconsciente" : PrisonerCustody.Held(Body) ? "Prisioneiro" : State.Bleed > 0f ? "Sangrando" : Array.Exists(State.Parts, p => p < 99.9f) ? "Ferido" : "Consciente";
        }
    }
    public static BodyHealth Of(Character c) => c ? c.GetComponent<BodyHealth>() : null;
    public static bool Incapacitated(Character c) { BodyHealth h = Of(c); return h && h.Disabled; }
    private void Awake() { Body = GetComponent<Humanoid>(); view = GetComponent<ZNetView>(); }
    /// <summary>
    /// Stored text comes from the player's custom data when the key exists there, otherwise from
    /// the ZDO. Unparsable JSON is logged and a state without exactly six parts is ignored; both
    /// keep the default State without seeding. Only an empty value seeds all parts from the game's
    /// health ratio. Example: 30 of 120 health gives 25 for each part, clamped to 1..100.
    /// </summary>
    private void Start() {
        if (!view || !view.IsValid()) return;
        string saved = Body is Player owner && owner.m_customData.TryGetValue(Key, out string stored) ? stored : view.GetZDO().GetString(Key);
        if (saved != "") {
            try {
                HealthState loaded = JsonUtility.FromJson<HealthState>(saved);
                if (loaded != null && loaded.Parts?.Length == 6) State = loaded;
            } catch (Exception e) { Plugin.Instance?.MedicalLog("Saúde inválida: " + e.Message); }
        }
        if (saved == "") {
            float total = Mathf.Clamp(Body.GetHealth() / Mathf.Max(1f, Body.GetMaxHealth()) * 100f, 1f, 100f);
            for (int i = 0; i < 6; i++) State.Parts[i] = total;
        }
        OwnedInventory = Body.GetInventory();
        // Registers the inventory as owned by this body; OnDisable removes the entry.
        CarriedInventoryWeight.Owners[OwnedInventory] = this;
        State.TuneBleeding();
        // A zero-second tick applies derived state without any recovery; toughness defaults to 1.
        State.Tick(0f, Individual.Of(Body)?.Data?.Toughness ?? 1f, 1f);
        LoadPlayingDead();
        Project();
        Save();
    }
    /// <summary>
    /// Owner only, and skipped when State matches the last capture. Players keep the JSON in custom
    /// data, which is removed once fatal; other characters write it to the ZDO.
    /// </summary>
    public void Save() {
        if (!view || !view.IsValid() || !view.IsOwner() || savedHealth.Unchanged(State)) return;
        string json = JsonUtility.ToJson(State);
        if (Body is Player player) {
            if (State.Fatal) player.m_customData.Remove(Key); else player.m_customData[Key] = json;
        } else view.GetZDO().Set(Key, json);
        savedHealth.Capture(State);
    }
    /// <summary>
    /// Never writes 0 unless fatal. Example: max 200 with fraction 0.004 gives 0.8, which is raised
    /// to 1.
    /// </summary>
    public void Project() {
        if (!Body || !view || !view.IsValid() || !view.IsOwner() || Body.IsDead()) return;
        if (State.Fatal && !fatalReported) {
            fatalReported = true;
            // Reads the private m_lastHit field by reflection, only for the log line.
            HitData lastHit = AccessTools.Field(typeof(Character), "m_lastHit").GetValue(Body) as HitData;
            Plugin.Instance?.GraveLog($"Saúde fatal de {Body.m_name} posição={transform.position} sangue={State.Blood:F2} membros={string.Join(",", Array.ConvertAll(State.Parts, p => p.ToString("F2")))} sangramento={State.Bleed:F3} último golpe registrado={(lastHit == null ? "nenhum" : lastHit.m_hitType.ToString())}");
        }
        Body.SetHealth(State.Fatal ? 0f : Mathf.Max(1f, Body.GetMaxHealth() * State.Fraction));
    }
    /// <summary>
    /// Part choice, with height the head's height above the feet: a hit above 80% of that height is
    /// 0. Below 40% it is 4 when local x is negative and 5 otherwise. In between, |x| over 0.24
    /// gives 2 or 3, and anything else, or a hit with no point or no attacker, gives 1. Example:
    /// head at 1.8, hit at 1.6 is above 1.44, so part 0.
    /// </summary>
    public void Damage(HitData hit, float actual) {
        if (actual <= 0f || State.Fatal) return;
        HumanReputation.Wound(Body, hit.GetAttacker());
        MedicalTask.Cancel(Body);
        Vector3 local = Body.transform.InverseTransformPoint(hit.m_point);
        float height = CharacterAnchor.Head(Body).y - Body.transform.position.y;
        int part = hit.m_point == Vector3.zero || !hit.GetAttacker() ? 1 : local.y > height * .8f ? 0 : local.y < height * .4f ? local.x < 0f ? 4 : 5 : Mathf.Abs(local.x) > .24f ? local.x < 0f ? 2 : 3 : 1;
        float total = hit.m_damage.GetTotalDamage();
        // Cut share is slash plus pierce over total damage. Example: 30 slash of 40 total gives
        // 0.75, so 20 actual damage against max 100 becomes 20 points of harm and 15 of bleeding.
        float cut = total > 0f ? Mathf.Clamp01((hit.m_damage.m_slash + hit.m_damage.m_pierce) / total) : 0f;
        State.Hit(part, actual / Mathf.Max(1f, Body.GetMaxHealth()) * 100f, actual / Mathf.Max(1f, Body.GetMaxHealth()) * 100f * cut, Individual.Of(Body)?.Data?.Toughness ?? 1f);
        // A conscious occupant of a non-prison bed gets up when hit.
        if (RestBed && !State.Down && !CustodyBed) LeaveBed();
        Project(); Save();
    }
    /// <summary>
    /// The healing multiplier from BedRestPolicy depends on lying in a non-prison bed and on being
    /// carried.
    /// </summary>
    internal void AdvanceRecovery(float seconds) {
        State.Tick(seconds, Individual.Of(Body)?.Data?.Toughness ?? 1f, BedRestPolicy.Healing(RestBed && !CustodyBed, Carrier));
    }
    private void Update() {
        if (!Plugin.Ready || !view || !view.IsValid() || !view.IsOwner() || Body.IsDead() || Time.timeScale <= 0f || RegionLoadingGuard.Holding(Body)) return;
        RecoverLostHeight();
        // Latched before TickPlayingDead, so a body that was down at the start of this frame and
        // recovers during this frame's tick is checked at once for playing dead.
        previouslyDown |= State.Down;
        if (!SquadSleep.Advances(this)) AdvanceRecovery(Time.deltaTime);
        TickPlayingDead();
        if (State.Fatal) Save();
        Project();
        // Characters outside squad control leave the bed once they no longer need base rest, or
        // once a base resident needs treatment and carries a bandage.
        if (RestBed && !State.Down && !SquadControlled && !CustodyBed && !SquadAgent.NeedsBaseRest(this)) LeaveBed();
        if (RestBed && !State.Down && !SquadControlled && !CustodyBed && State.NeedsTreatment && Body.GetInventory().CountItems("Bandagem") > 0 && (GetComponent<SquadAgent>()?.BaseResident ?? false)) LeaveBed();
        // Clear movement commands for incapacitated or resting characters so
        // their AI no longer drives the body.
        if (Disabled || RestBed) {
            Body.SetMoveDir(Vector3.zero);
            Body.SetRun(false);
            Body.SetWalk(false);
            GetComponent<Defense>()?.Release();
            if (GetComponent<MedicalTask>()?.FeignedSelfCare != true) MedicalTask.Cancel(Body);
        }
        // The passenger is dropped when this carrier becomes disabled or the passenger dies.
        if (Passenger && (Disabled || Passenger.State.Fatal || Passenger.Body.IsDead())) Drop();
        save += Time.deltaTime;
        if (save >= 2f) { save = 0f; Save(); }
        UpdateWake(Time.deltaTime);
        Pose();
    }
    /// <summary>
    /// Picks the root bone of the skinned mesh with the most vertices, skipping renderers rooted at
    /// this transform; ties keep the first one found. Falls back to the animator's transform when
    /// it is a child. The result is cached in poseRoot.
    /// </summary>
    private bool VisualRoot() {
        if (!animator) animator = GetComponentInChildren<Animator>();
        if (!animator) return false;
        if (poseRoot) return true;
        int best = -1;
        foreach (SkinnedMeshRenderer renderer in GetComponentsInChildren<SkinnedMeshRenderer>()) {
            if (!renderer.rootBone || renderer.rootBone == transform || !renderer.sharedMesh || renderer.sharedMesh.vertexCount <= best) continue;
            poseRoot = renderer.rootBone; best = renderer.sharedMesh.vertexCount;
        }
        if (!poseRoot && animator.transform != transform) poseRoot = animator.transform;
        return poseRoot;
    }
    /// <summary>
    /// The world drop equals the root's height above the transform minus 0.25, never negative,
    /// converted into the parent's local space. Example: a root 1.0 m up drops 0.75 m; a root 0.2 m
    /// up does not move.
    /// </summary>
    private void CapturePose() {
        rotation = poseRoot.localRotation;
        restPosition = poseRoot.localPosition;
        animationSpeed = animator.speed;
        animatorEnabled = animator.enabled;
        Vector3 drop = Vector3.down * Mathf.Max(0f, poseRoot.position.y - transform.position.y - .25f);
        downPosition = restPosition + (poseRoot.parent ? poseRoot.parent.InverseTransformVector(drop) : drop);
    }
    /// <summary>
    /// Fatal ends the ground and bed poses without moving the body. A bed overrides everything
    /// unless carried. Entering lying or carried captures the pose once and freezes the animator;
    /// leaving restores it and starts the two-second wake. While posed and not carried, the ground
    /// proxy takes over, and only if it fails is the root rotated 80 degrees about Z and lowered.
    /// </summary>
    private void Pose() {
        if (State.Fatal) { EndGround(); LeaveBed(false); return; }
        if (bedPose && !RestBed) LeaveBed(false);
        if (RestBed && !Carrier) { ApplyBedPose(); return; }
        if (!VisualRoot()) return;
        if ((LyingDown || Carrier) && !posed) {
            // Drop any active combat animation state before snapshotting the rest pose.
            CombatReset.Stop(Body, animator);
            CapturePose();
            posed = true;
            animator.speed = 0f;
            animator.enabled = false;
            animator.SetBool("wakeup", false);
            wakeVisual = 0f;
        }
        if (!LyingDown && !Carrier && posed) {
            EndGround();
            LeaveBed();
            poseRoot.localRotation = rotation; poseRoot.localPosition = restPosition;
            animator.enabled = animatorEnabled; animator.speed = animationSpeed; posed = false; BeginWake();
        }
        if (posed && !Carrier) {
            GroundPose();
            if (floorHeld) return;
            poseRoot.localRotation = rotation * Quaternion.Euler(0f, 0f, 80f);
            poseRoot.localPosition = downPosition;
        }
    }
    /// <summary>
    /// LateUpdate runs after the animator, so placements here win. It has no owner check, so it
    /// also runs on non-owners.
    /// </summary>
    private void LateUpdate() {
        if (RegionLoadingGuard.Holding(Body)) return;
        if (RestBed) ApplyBedPose();
        UpdateCarryPose();
        GroundLate();
        if (!Carrier && (LyingDown || posed)) Pose();
        if (Carrier) {
            // Drop clears this link, so the method stops here.
            if (Carrier.Body.IsDead() || Carrier.Disabled) { Carrier.Drop(); return; }
            // The carried body sits 0.3 m to the carrier's right and faces the same way.
            transform.position = Carrier.transform.position + Carrier.transform.right * 0.3f;
            transform.rotation = Carrier.transform.rotation;
            Rigidbody body = GetComponent<Rigidbody>();
            if (body && !body.isKinematic) { body.linearVelocity = Vector3.zero; body.angularVelocity = Vector3.zero; }
        }
    }
    /// <summary>
    /// A playing-dead patient resists first and the call fails. On success the patient loses
    /// custody, bed and ground state, gets a disabled collider and a kinematic rigidbody (originals
    /// saved), and its carry pose is queued for a later frame.
    /// </summary>
    public bool Carry(BodyHealth patient) {
        if (patient && patient.ResistFeignAttempt(Body, "Carregar")) return false;
        if (!patient || patient == this || Disabled || State.Fatal || Body.IsDead() || Passenger || patient.Carrier || patient.Passenger || !MedicalPolicy.CanCarry(patient.LyingDown, PrisonerCustody.PlayerHeld(patient.Body), SquadControlled) || patient.State.Fatal || patient.Body.IsDead()) return false;
        PrisonerCustody.Release(patient.Body, Body, false);
        patient.EndGround(); patient.LeaveBed();
        Plugin.Instance?.HaltForCarry(patient.Body); CombatReset.Stop(patient.Body, patient.GetComponentInChildren<Animator>());
        Passenger = patient; patient.Carrier = this;
        patient.capsule = patient.Body.GetComponent<Collider>();
        if (patient.capsule) { patient.colliderWasEnabled = patient.capsule.enabled; patient.capsule.enabled = false; }
        Rigidbody body = patient.GetComponent<Rigidbody>();
        if (body) { patient.kinematic = body.isKinematic; body.isKinematic = true; }
        HumanReputation.Capture(Body, patient, false);
        patient.QueueCarryPose();
        return true;
    }
    /// <summary>
    /// Puts the patient 1.1 m to the carrier's right, restores its collider and kinematic state,
    /// and saves the patient.
    /// </summary>
    public void Drop() {
        if (!Passenger) return;
        BodyHealth patient = Passenger;
        patient.EndCarryPose();
        Passenger = null; patient.Carrier = null;
        patient.transform.position = transform.position + transform.right * 1.1f;
        if (patient.capsule) patient.capsule.enabled = patient.colliderWasEnabled;
        Rigidbody body = patient.GetComponent<Rigidbody>();
        if (body) body.isKinematic = patient.kinematic;
        patient.Save();
    }
    /// <summary>
    /// Tears down ground and bed (without moving the body), the inventory entry and both carry
    /// links, saves, and restores a frozen animator and root.
    /// </summary>
    private void OnDisable() {
        EndGround();
        LeaveBed(false);
        if (OwnedInventory != null) CarriedInventoryWeight.Owners.Remove(OwnedInventory);
        Drop();
        if (Carrier) Carrier.Drop();
        Save();
        if (posed && animator) {
            animator.speed = animationSpeed;
            animator.enabled = animatorEnabled;
            if (poseRoot) { poseRoot.localRotation = rotation; poseRoot.localPosition = restPosition; }
        }
    }
    /// <summary>
    /// UpdateCarryPose, called from LateUpdate, starts the pose once the frame count reaches
    /// carryFrame and the carrier link still exists.
    /// </summary>
    private void QueueCarryPose() { carryPending = true; carryFrame = Time.frameCount + 1; }
    private void UpdateCarryPose() { if (carryPending && Carrier && Time.frameCount >= carryFrame) { carryPending = false; BeginCarryPose(Carrier); } }
    /// <summary>
    /// Captures a rest pose if none exists, freezes the animator, resets the root, then tries the
    /// shoulder ragdoll; an exception releases it and leaves tied false.
    /// </summary>
    private void BeginCarryPose(BodyHealth support) {
        if (!VisualRoot()) return;
        if (!posed) { CapturePose(); posed = true; }
        animator.speed = 0f;
        poseRoot.localRotation = rotation; poseRoot.localPosition = restPosition;
        if (!shoulder) shoulder = gameObject.AddComponent<ShoulderRagdoll>();
        bool tied = false;
        try { tied = shoulder.Begin(animator, support); }
        catch (Exception exception) { shoulder.Release(); Plugin.Instance?.MedicalLog("Transporte físico indisponível: " + exception.Message); }
        // Skeletons that cannot be slung physically fall back to a fixed
        // over-the-shoulder pose.
        if (!tied) { poseRoot.localRotation = rotation * Quaternion.Euler(25f, 0f, 65f); Plugin.Instance?.MedicalLog("Esqueleto sem suporte de transporte físico; usando pose alternativa para " + Body.m_name); }
    }
    /// <summary>
    /// Cancels a pending start, releases the ragdoll, and returns a posed root to the fallback
    /// lying pose until Pose restores it fully.
    /// </summary>
    private void EndCarryPose() {
        carryPending = false;
        if (shoulder) shoulder.Release();
        if (poseRoot && posed) {
            poseRoot.localRotation = rotation * Quaternion.Euler(0f, 0f, 80f);
            poseRoot.localPosition = downPosition;
        }
    }
    /// <summary>
    /// Example: at 0.5 s per frame the wakeup flag stays set for four UpdateWake calls before it is
    /// cleared.
    /// </summary>
    private void BeginWake() { CombatReset.Stop(Body, animator); wakeVisual = 2f; if (animator) animator.SetBool("wakeup", true); }
    private void UpdateWake(float dt) {
        if (wakeVisual <= 0f) return;
        wakeVisual = Mathf.Max(0f, wakeVisual - dt);
        if (wakeVisual == 0f && animator) animator.SetBool("wakeup", false);
    }
    /// <summary>
    /// Only a down body that is not carried, in bed or held by ground physics is checked. Example:
    /// surface 30 and y 26.5 is more than 3 m below, so it moves to 30.25; y 27.5 stays.
    /// </summary>
    private void RecoverLostHeight() {
        if (Time.unscaledTime < lostHeightCheck || !State.Down || Carrier || RestBed || GroundPhysics || !ZoneSystem.instance) return;
        lostHeightCheck = Time.unscaledTime + 1f;
        Vector3 point = transform.position;
        if (Heightmap.FindHeightmap(point) && ZoneSystem.instance.GetGroundHeight(point, out float surface) && point.y < surface - 3f) {
            point.y = surface + .25f;
            RescuePosition(point);
            Plugin.Instance?.MedicalLog(Body.m_name + ": recuperado abaixo do solo após física antiga.");
        }
    }
    /// <summary>
    /// Clears every pose, resets the ground failure and delays a new proxy by one second, and
    /// writes the ZDO position when owner.
    /// </summary>
    public void RescuePosition(Vector3 point) {
        if (Carrier) Carrier.Drop();
        EndGround(); LeaveBed(); groundFailed = false; groundRetry = Time.time + 1f; MedicalTask.Cancel(Body);
        Body.GetComponent<SquadAgent>()?.Stop(); transform.position = point;
        Rigidbody body = GetComponent<Rigidbody>();
        if (body) { body.position = point; if (!body.isKinematic) { body.linearVelocity = Vector3.zero; body.angularVelocity = Vector3.zero; } }
        if (view && view.IsValid() && view.IsOwner()) view.GetZDO().SetPosition(point);
        Save();
    }
    public bool GroundPhysics => floorHeld;
    /// <summary>
    /// Refreshes every 0.5 s, covering only active renderers. The original flag is stored only the
    /// first time a renderer is seen, so later passes do not record the forced true.
    /// </summary>
    private void HideLivingBody() {
        if (Time.unscaledTime < nextHideRefresh) return;
        nextHideRefresh = Time.unscaledTime + .5f;
        groundRenderers.Clear();
        Body.GetComponentsInChildren(false, groundRenderers);
        foreach (Renderer renderer in groundRenderers) {
            if (!hiddenBody.ContainsKey(renderer)) hiddenBody[renderer] = renderer.forceRenderingOff;
            renderer.forceRenderingOff = true;
        }
    }
    /// <summary>
    /// Once a proxy exists, this only keeps the body hidden. Building one needs a loaded heightmap,
    /// no earlier failure, and the two-second retry delay to have passed. On success gravity and
    /// the collider are switched off and floorHeld is set.
    /// </summary>
    private void GroundPose() {
        // Carrying has its own upper-body sling. Building a separate native
        // ragdoll for the patient on the carrier would fight that posture.
        if (Carrier || State.Fatal) return;
        if (groundFailed || (!groundProxy && Time.time < groundRetry) || !Heightmap.FindHeightmap(transform.position)) return;
        if (!groundProxy) {
            groundRetry = Time.time + 2f;
            try { groundProxy = DownedBodyProxy.Create(this); }
            catch (Exception exception) {
                groundFailed = true;
                Plugin.Instance?.MedicalLog("Ragdoll nativo indisponível; mantendo pose segura: " + exception.Message);
                return;
            }
            Rigidbody body = GetComponent<Rigidbody>();
            if (body) {
                originalGravity = body.useGravity; body.useGravity = false;
                if (!body.isKinematic) { body.linearVelocity = Vector3.zero; body.angularVelocity = Vector3.zero; }
            }
            Collider collider = GetComponent<Collider>();
            if (collider) { originalCollider = collider.enabled; collider.enabled = false; }
            floorHeld = true;
        }
        HideLivingBody();
    }
    /// <summary>
    /// Can be called repeatedly: the proxy and renderers are cleaned up each time, while rigidbody
    /// and collider are restored only when floorHeld.
    /// </summary>
    private void EndGround() {
        nextHideRefresh = 0f; groundRenderers.Clear();
        if (groundProxy) groundProxy.Dispose(); groundProxy = null;
        foreach (KeyValuePair<Renderer, bool> pair in hiddenBody) if (pair.Key) pair.Key.forceRenderingOff = pair.Value;
        hiddenBody.Clear();
        if (!floorHeld) return;
        floorHeld = false;
        Rigidbody body = GetComponent<Rigidbody>();
        if (body) { body.useGravity = originalGravity; if (!body.isKinematic) { body.linearVelocity = Vector3.zero; body.angularVelocity = Vector3.zero; } }
        Collider collider = GetComponent<Collider>();
        if (collider) collider.enabled = originalCollider;
    }
    /// <summary>
    /// Follows the proxy anchor 0.2 m lower; RagdollPolicy judges the squared displacement against
    /// the frame time, and a rejection ends ground physics until RescuePosition.
    /// </summary>
    private void GroundLate() {
        if (!floorHeld || !groundProxy || !groundProxy.Anchor) return;
        Vector3 fallen = groundProxy.Anchor.position - Vector3.up * .2f;
        if (!RagdollPolicy.Accept((fallen - transform.position).sqrMagnitude, Time.deltaTime)) {
            groundFailed = true; EndGround();
            Plugin.Instance?.MedicalLog("Deslocamento físico inválido ignorado; personagem preservado na última posição segura.");
            return;
        }
        transform.position = fallen;
        Rigidbody body = GetComponent<Rigidbody>();
        if (body && !body.isKinematic) { body.position = fallen; body.linearVelocity = Vector3.zero; body.angularVelocity = Vector3.zero; }
    }
    /// <summary>
    /// Free when there is no entry, the entry's occupant is gone, or the occupant has moved to
    /// another bed.
    /// </summary>
    public static bool BedFree(Bed bed) { return bed && (!beds.TryGetValue(bed, out BodyHealth body) || !body || body.RestBed != bed); }

    /// <summary>
    /// Re-placing in the same bed is allowed. The bed is registered only after BeginBedPose
    /// succeeds.
    /// </summary>
    public bool PlaceInBed(Bed bed) {
        if (!bed || Passenger || Body.IsDead() ||
            !BedRestPolicy.CanLie(State.Down, SquadControlled || PrisonerCustody.Held(Body) || GetComponent<SquadAgent>()?.BaseResident == true, State.Fatal) ||
            (!BedFree(bed) && RestBed != bed)) return false;
        if (Carrier) Carrier.Drop();
        EndGround();
        LeaveBed(false);
        BeginBedPose();
        if (!bedPose) return false;
        RestBed = bed;
        beds[bed] = this;
        ApplyBedPose();
        return true;
    }
    /// <summary>
    /// ReferenceEquals catches a destroyed bed that Unity's equality treats as null, so its stale
    /// key is still removed.
    /// </summary>
    private void LeaveBed(bool reposition = true) {
        Bed previous = RestBed;
        if (!ReferenceEquals(previous, null)) beds.Remove(previous);
        RestBed = null;
        EndBedPose(previous, reposition);
    }
    public void LeaveCustodyBed() { if (CustodyBed) LeaveBed(); }
    /// <summary>
    /// Fully resets to standing; Rebind and Update(0) apply the reset animator state immediately.
    /// </summary>
    public void PlaceInCell(Vector3 point, Quaternion facing) {
        if (Carrier) Carrier.Drop();
        EndGround();
        LeaveBed(false);
        // Release any carry first, then reset the animator to a non-carried state.
        EndCarryPose();
        if (VisualRoot()) {
            if (posed) { poseRoot.localRotation = rotation; poseRoot.localPosition = restPosition; }
            posed = false; wakeVisual = 0f; animator.enabled = true; animator.speed = animationSpeed > 0f ? animationSpeed : 1f;
            CombatReset.Stop(Body, animator); animator.SetBool("attach_bed", false); animator.Rebind(); animator.Update(0f);
        }
        transform.SetPositionAndRotation(point, facing);
        Rigidbody body = GetComponent<Rigidbody>();
        if (body) { body.position = point; body.rotation = facing; if (!body.isKinematic) { body.linearVelocity = Vector3.zero; body.angularVelocity = Vector3.zero; } }
    }
    /// <summary>
    /// Clamps the position to 0.65 m of the cell centre on x and z, ignoring corrections under 1
    /// cm. Example: local (0.9, 0, -0.2) becomes (0.65, 0, -0.2), a 0.25 m shift applied to both
    /// proxy and transform.
    /// </summary>
    public void KeepInCell(WoodenCell cell) {
        // Carried prisoners remain carried; only a grounded ragdoll is kept
        // inside the cell.
        if (Carrier || !groundProxy || !groundProxy.Anchor) return;
        Vector3 local = cell.transform.InverseTransformPoint(transform.position);
        Vector3 protectedLocal = new Vector3(Mathf.Clamp(local.x, -0.65f, 0.65f), local.y, Mathf.Clamp(local.z, -0.65f, 0.65f));
        Vector3 correction = cell.transform.TransformPoint(protectedLocal) - transform.position;
        if (correction.sqrMagnitude < .0001f) return;
        groundProxy.Shift(correction);
        transform.position += correction;
        Rigidbody body = GetComponent<Rigidbody>(); if (body) { body.position = transform.position; if (!body.isKinematic) body.linearVelocity = Vector3.zero; }
    }
    public bool CustodyBed => RestBed && RestBed.GetComponent<PrisonBed>();
    public bool FinishOff() {
        // Create the recoverable grave marker first and abort if it cannot be
        // created, so the items are preserved.
        if (!MedicalPolicy.CanExecute(LyingDown, PrisonerCustody.Held(Body), State.Fatal)) return false;
        if (!(Body is Player) && !CompanionGraves.TryCreate(Body)) {
            Plugin.Instance?.MedicalLog("Finalização cancelada para preservar os itens: " + CompanionGraves.LastError);
            return false;
        }
        if (Carrier) Carrier.Drop(); LeaveBed(); EndGround();
        // Save then removes a player's stored state, and Project sets health to 0.
        State.Fatal = true; Save(); Project(); return true;
    }
    public bool PlayingDead { get; private set; }
    public bool LyingDown => State.Down || PlayingDead;
    public bool GettingUp => wakeVisual > 0f && !State.Down;
    private bool previouslyDown;
    private float deadScan;
    private float feignedMedicineScan;
    /// <summary>
    /// Playing dead is restored only when the body is neither down nor fatal.
    /// </summary>
    private void LoadPlayingDead() {
        previouslyDown = State.Down;
        PlayingDead = !State.Down && !State.Fatal && (Body is Player player ? player.m_customData.ContainsKey("vs_playing_dead") : view.GetZDO().GetBool("vs_playing_dead"));
    }
    private void SetPlayingDead(bool value) {
        if (PlayingDead == value) return;
        PlayingDead = value;
        if (Body is Player player) {
            if (value) player.m_customData["vs_playing_dead"] = "1"; else player.m_customData.Remove("vs_playing_dead");
        } else if (view && view.IsValid()) view.GetZDO().Set("vs_playing_dead", value);
    }
    /// <summary>
    /// Scans 18 m. Allies are both on the player side, or both off it with a matching SquadAgent
    /// faction id. An ally whose target is within 35 m of it ends the scan with false; otherwise
    /// any non-allied enemy that is not a deer causes panic.
    /// </summary>
    private bool StayDown() {
        bool promptPanic = false;
        NearbyCharacters.Collect(transform.position, 18f, deadNearby);
        for (int i = 0; i < deadNearby.Count; i++) {
            Character near = deadNearby[i];
            if (!near || near == Body || near.IsDead() || Incapacitated(near) || PrisonerCustody.Held(near)) continue;
            SquadAgent nearSquad = near.GetComponent<SquadAgent>();
            bool sameFaction = HumanFactions.PlayerSide(Body) && HumanFactions.PlayerSide(near) || !HumanFactions.PlayerSide(Body) && !HumanFactions.PlayerSide(near) && nearSquad && HumanFactions.Id(Body) == nearSquad.FactionId;
            Character threatenedBy = nearSquad ? nearSquad.CombatTarget : near == Player.m_localPlayer ? Plugin.Instance?.SurvivorCombatTarget : near.GetComponent<MonsterAI>()?.GetTargetCreature();
            // An ally already fighting nearby means there is no reason to keep
            // playing dead.
            if (sameFaction && threatenedBy && !threatenedBy.IsDead() && !Incapacitated(threatenedBy) && (threatenedBy.transform.position - near.transform.position).sqrMagnitude <= 35f * 35f) return false;
            // When faction relations give no answer, the biome faction decides.
            bool enemy = HumanFactions.Enemies(Body, near) ?? HumanFactions.BiomeEnemy(near.GetFaction());
            if (!sameFaction && enemy && !HumanFactions.IsDeer(near)) promptPanic = true;
        }
        return promptPanic;
    }
    /// <summary>
    /// Feigning is cleared while down, fatal, carried, in bed or held. While feigning, a feigned
    /// self-treatment with a bandage is tried every 2 s. StayDown runs every 0.5 s while feigning,
    /// or at once on the frame after being down. Example: waking with an enemy 10 m away starts
    /// playing dead, and a standing body never starts it.
    /// </summary>
    private void TickPlayingDead() {
        if (State.Down || State.Fatal || Carrier || RestBed || PrisonerCustody.Held(Body)) { SetPlayingDead(false); previouslyDown = State.Down; return; }
        bool descending = previouslyDown; previouslyDown = false;
        if (PlayingDead && Time.time >= feignedMedicineScan) {
            feignedMedicineScan = Time.time + 2f;
            if (!MedicalTask.Busy(Body) && MedicalTask.CanTreat(this) && Body.GetInventory().CountItems("Bandagem") > 0) {
                MedicalTask task = GetComponent<MedicalTask>();
                if (!task) task = gameObject.AddComponent<MedicalTask>();
                task.Begin(Body, this, "Curar", true);
            }
        }
        if (!descending && (!PlayingDead || Time.time < deadScan)) return;
        deadScan = Time.time + 0.5f;
        bool panic = StayDown();
        if (descending && panic) Plugin.Instance?.HaltForCarry(Body);
        SetPlayingDead(panic);
    }
    public static void RiseForOrder(Character c) { BodyHealth h = Of(c); if (h && h.PlayingDead) { h.SetPlayingDead(false); h.Pose(); } }
    /// <summary>
    /// Only a feigner outside squad control resists another actor; it stands, cancels treatment and
    /// reacts, and returns true so the caller aborts.
    /// </summary>
    public bool ResistFeignAttempt(Humanoid actor, string action) {
        if (!PlayingDead || SquadControlled || !actor || actor == Body) return false;
        RiseForOrder(Body); MedicalTask.Cancel(Body);
        HumanReputation.FeignedAttempt(actor, Body, action);
        GetComponent<SquadAgent>()?.ReactToAttack(actor);
        return true;
    }
    /// <summary>
    /// A feigning body is made to rise and accepts the order; otherwise the order is refused while
    /// disabled.
    /// </summary>
    public static bool CanReceiveOrder(Character c) {
        BodyHealth h = Of(c);
        bool feigned = h && h.PlayingDead;
        if (feigned) RiseForOrder(c);
        return feigned || !Incapacitated(c);
    }
}
}
