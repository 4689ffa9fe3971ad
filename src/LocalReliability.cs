/*
 * Keeps squad creatures, downed bodies and interiors consistent on the local client. A downed
 * creature is shown as a ragdoll clone built from its own death-effect prefab; the clone has no
 * live network data, keeps clear of nearby characters, and sends any damage it takes to the owning
 * body. Harmony patches skip movement methods on carried or held characters, drop enemy checks
 * that involve downed or held agents, and route recruit ladder and portal travel through a direct
 * relocation with a cooldown. DuelLedger and AttackClock track, per actor, a leased duel target
 * and the time of the last attack. DungeonCutaway clips or hides interior meshes above a plane
 * near the focus and adjusts downward raycast hits to match.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimSquad
{
    // Wounds are organic ragdolls detaching from the authoritative creature.
    public sealed class DownedBodyProxy : MonoBehaviour, IDestructible
    {
        /// <summary>
        /// Living health component whose Body receives all damage sent to this clone; once it is
        /// destroyed, FixedUpdate destroys the clone.
        /// </summary>
        public BodyHealth Owner;
        /// <summary>
        /// The rigidbody whose name contains hips or pelvis, or else the first rigidbody found.
        /// </summary>
        public Rigidbody Anchor;
        /// <summary>
        /// Filled once in Create, including inactive children, and read by Shift, FixedUpdate and
        /// IgnoreCharacters.
        /// </summary>
        Rigidbody[] bodies;
        Collider[] colliders;
        /// <summary>
        /// Instance IDs of character colliders already set to ignore this clone, so each one is
        /// registered only once. Nothing removes entries.
        /// </summary>
        readonly HashSet<int> ignored = new HashSet<int>();
        /// <summary>
        /// Reused buffer, so the periodic scan does not allocate a new list for each nearby
        /// character.
        /// </summary>
        readonly List<Collider> characterColliders = new List<Collider>();
        /// <summary>
        /// Time.time at which FixedUpdate next runs IgnoreCharacters, spaced 0.5 s apart.
        /// </summary>
        float nextCollision;

        /// <summary>
        /// Moves every body by the same offset and stops the dynamic ones, so the move adds no
        /// momentum. It does nothing before Create has filled bodies.
        /// </summary>
        public void Shift(Vector3 delta)
        {
            if (bodies == null)
            {
                return;
            }
            foreach (Rigidbody body in bodies)
            {
                if (!body)
                {
                    continue;
                }
                body.position += delta;
                if (!body.isKinematic)
                {
                    body.linearVelocity = Vector3.zero;
                    body.angularVelocity = Vector3.zero;
                }
            }
        }

        /// <summary>
        /// Builds the clone from the first death-effect prefab that has a Ragdoll. It keeps only
        /// VisEquipment and ZNetView scripts, turns off animators, and checks the physics. Any
        /// failure throws InvalidOperationException after the partial clone is destroyed.
        /// </summary>
        public static DownedBodyProxy Create(BodyHealth owner)
        {
            GameObject prefab = null;
            EffectList effects = owner.Body.m_deathEffects;
            if (effects?.m_effectPrefabs != null)
            {
                foreach (EffectList.EffectData effect in effects.m_effectPrefabs)
                {
                    if (effect.m_prefab && effect.m_prefab.GetComponent<Ragdoll>())
                    {
                        prefab = effect.m_prefab;
                        break;
                    }
                }
            }
            if (!prefab)
            {
                // Creatures whose death effects have no Ragdoll prefab cannot have a downed body.
                throw new InvalidOperationException("Sem prefab nativo de ragdoll em " + owner.Body.m_name);
            }
            // The parent is inactive, so the clone's scripts do not start until SetActive(true)
            // further down, after unwanted behaviours are stripped and this component is attached.
            GameObject staging = new GameObject("VS_RagdollStaging");
            staging.SetActive(false);
            GameObject proxy = null;
            try
            {
                Vector3 position = owner.transform.position;
                Quaternion rotation = owner.transform.rotation;
                proxy = Instantiate(prefab, position, rotation, staging.transform);
                foreach (MonoBehaviour behaviour in proxy.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (behaviour is VisEquipment || behaviour is ZNetView)
                    {
                        continue;
                    }
                    // Immediate destruction is needed because a deferred Destroy would still let
                    // these scripts run once the clone is activated.
                    DestroyImmediate(behaviour);
                }
                foreach (Animator animator in proxy.GetComponentsInChildren<Animator>(true))
                {
                    animator.enabled = false;
                }
                DownedBodyProxy component = proxy.AddComponent<DownedBodyProxy>();
                component.Owner = owner;
                // The root view is later handed to every VisEquipment as its view override, so a
                // prefab without one is rejected.
                ZNetView localView = proxy.GetComponent<ZNetView>();
                if (!localView)
                {
                    throw new InvalidOperationException("Ragdoll sem ZNetView visual local.");
                }
                // This loop also catches the root view, so the clone keeps the ZNetView object
                // only as a reference and never as an active network script.
                foreach (ZNetView nested in proxy.GetComponentsInChildren<ZNetView>(true))
                {
                    nested.enabled = false;
                }
                foreach (VisEquipment visual in proxy.GetComponentsInChildren<VisEquipment>(true))
                {
                    // Uses reflection to point VisEquipment's private field at the clone's own
                    // inert view.
                    AccessTools.Field(typeof(VisEquipment), "m_nViewOverride").SetValue(visual, localView);
                }
                component.bodies = proxy.GetComponentsInChildren<Rigidbody>(true);
                component.colliders = proxy.GetComponentsInChildren<Collider>(true);
                // A ragdoll needs at least two rigidbodies and one collider. Otherwise the prefab
                // cannot fall as a body.
                if (component.bodies.Length < 2 || component.colliders.Length == 0)
                {
                    throw new InvalidOperationException("Prefab sem física de corpo completa.");
                }
                // Name matching ignores case and takes the first hit, so "Hips" and "pelvis_jnt"
                // both qualify.
                foreach (Rigidbody body in component.bodies)
                {
                    string name = body.name.ToLowerInvariant();
                    if (name.Contains("hips") || name.Contains("pelvis"))
                    {
                        component.Anchor = body;
                        break;
                    }
                }
                if (!component.Anchor)
                {
                    component.Anchor = component.bodies[0];
                }
                // Activating before detaching means the clone starts under the staging root. The
                // detach then keeps its world pose, so it survives when the staging root is
                // destroyed.
                proxy.SetActive(true);
                proxy.transform.SetParent(null, true);
                // Any network object here would be an irreversible leak.
                foreach (ZNetView nested in proxy.GetComponentsInChildren<ZNetView>(true))
                {
                    // A valid view at this point means network data was created. The throw sends
                    // control to the catch, which destroys the clone.
                    if (nested.IsValid())
                    {
                        throw new InvalidOperationException("Ragdoll temporário tentou criar dados de rede.");
                    }
                }
                VisEquipment equipment = proxy.GetComponent<VisEquipment>();
                if (equipment)
                {
                    // Vanilla preserves shield, bow, polearm and two-hand pose rules.
                    AccessTools.Method(typeof(Humanoid), "SetupVisEquipment").Invoke(owner.Body, new object[] { equipment, true });
                }
                // Kinematic vanilla colliders provide authored contacts; dynamics filter characters explicitly.
                foreach (Rigidbody body in component.bodies)
                {
                    // Starts dynamic parts at rest. A depenetration speed of 3 keeps overlapping
                    // limbs from flying apart on the first step.
                    if (!body.isKinematic)
                    {
                        body.linearVelocity = Vector3.zero;
                        body.angularVelocity = Vector3.zero;
                        body.maxDepenetrationVelocity = 3f;
                    }
                }
                // Ignores nearby characters at once, instead of waiting for the first FixedUpdate
                // scan.
                component.IgnoreCharacters();
                return component;
            }
            catch (Exception error)
            {
                // Deactivating first stops the half-built clone from running for the rest of the
                // frame before the deferred Destroy takes effect.
                if (proxy)
                {
                    proxy.SetActive(false);
                    Destroy(proxy);
                }
                // Rethrows reflection failures with the inner exception as the cause, so the log
                // shows the real error instead of the invocation wrapper.
                if (error is TargetInvocationException invocation && invocation.InnerException != null)
                {
                    throw new InvalidOperationException("Preparação visual do ragdoll: " + invocation.InnerException, invocation.InnerException);
                }
                // Other errors keep their original stack trace.
                throw;
            }
            finally
            {
                // Only the prepared clone outlives this private staging root; do not release its view yet.
                Destroy(staging);
            }
        }

        /// <summary>
        /// Maps a hit component to a Character. A living character in the parent chain wins;
        /// otherwise a clone's owner body is returned. The result is null when neither is found or
        /// the clone's owner is gone.
        /// </summary>
        public static Character Resolve(Component part)
        {
            if (!part)
            {
                return null;
            }
            Character character = part.GetComponentInParent<Character>();
            if (character)
            {
                return character;
            }
            DownedBodyProxy proxy = part.GetComponentInParent<DownedBodyProxy>();
            return proxy && proxy.Owner ? proxy.Owner.Body : null;
        }

        /// <summary>
        /// Makes every collider of this clone ignore the enabled colliders of characters within 15
        /// m (225 is 15 squared). A character at 14 m (196) is handled; one at exactly 15 m is
        /// skipped.
        /// </summary>
        void IgnoreCharacters()
        {
            foreach (Character agent in Character.GetAllCharacters())
            {
                if (!agent || (agent.transform.position - transform.position).sqrMagnitude >= 225f)
                {
                    continue;
                }
                // The buffer is cleared before each fill, because GetComponentsInChildren fills it
                // with that agent's colliders.
                characterColliders.Clear();
                agent.GetComponentsInChildren(false, characterColliders);
                foreach (Collider character in characterColliders)
                {
                    // Add returns false for a collider already handled in an earlier pass. This
                    // keeps the 0.5 s rescans cheap.
                    if (!character || !ignored.Add(character.GetInstanceID()))
                    {
                        continue;
                    }
                    foreach (Collider mine in colliders)
                    {
                        if (mine)
                        {
                            Physics.IgnoreCollision(mine, character, true);
                        }
                    }
                }
            }
            // Emptying the buffer afterwards keeps it from holding onto characters' colliders
            // between scans.
            characterColliders.Clear();
        }

        /// <summary>
        /// Removes an orphaned clone. It caps dynamic speed at 12 m/s and spin at 18 rad/s, and
        /// rescans every 0.5 s for characters that have come close.
        /// </summary>
        void FixedUpdate()
        {
            if (!Owner)
            {
                Destroy(gameObject);
                return;
            }
            foreach (Rigidbody body in bodies)
            {
                if (body && !body.isKinematic)
                {
                    // ClampMagnitude keeps the direction. For example, a velocity of 20 m/s is cut
                    // to 12 m/s along the same heading.
                    body.linearVelocity = Vector3.ClampMagnitude(body.linearVelocity, 12f);
                    body.angularVelocity = Vector3.ClampMagnitude(body.angularVelocity, 18f);
                }
            }
            if (Time.time >= nextCollision)
            {
                nextCollision = Time.time + 0.5f;
                IgnoreCharacters();
            }
        }

        /// <summary>
        /// Hits on the ragdoll count against the living body. Without an owner they are dropped.
        /// </summary>
        public void Damage(HitData hit)
        {
            if (Owner)
            {
                Owner.Body.Damage(hit);
            }
        }

        public DestructibleType GetDestructibleType()
        {
            // Reports the owner's type, so anything checking what it hit treats the clone like the
            // creature; without an owner it reports None.
            return Owner ? Owner.Body.GetDestructibleType() : DestructibleType.None;
        }

        /// <summary>
        /// Deactivating first hides the clone and stops its physics right away, since Destroy only
        /// takes effect later.
        /// </summary>
        public void Dispose()
        {
            gameObject.SetActive(false);
            Destroy(gameObject);
        }
    }

    /// <summary>
    /// Runs before other prefixes. Returning false skips ZNetView.Awake for any view under a
    /// DownedBodyProxy, so the clone never registers network data; Create checks this after
    /// activation.
    /// </summary>
    [HarmonyPatch(typeof(ZNetView), "Awake")]
    static class LocalDownedRagdollView
    {
        [HarmonyPriority(Priority.First)]
        static bool Prefix(ZNetView __instance)
        {
            // A prepared wound is local-only. Real ZDO hierarchies enter the world later.
            return !__instance.GetComponentInParent<DownedBodyProxy>();
        }
    }

    // A native vanilla carry is authorated by the carrier; replicated body ownership must not impart momentum.
    [HarmonyPatch]
    static class CarriedMotion
    {
        /// <summary>
        /// Yields only the named Character methods that exist, so a missing name is skipped instead
        /// of failing the patch.
        /// </summary>
        static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
        {
            // Vanilla horizontal locomotion is FixedUpdate-owned. Collision, gravity, despawn and
            // auto-up are neither; the carrier alone applies their effects to its test subject.
            foreach (string name in new[] { "UpdateMotion", "StopMovement", "StopMovementXZ", "SetVelocity",
                "ForceJump", "OnAutoJump", "UpdateDebugFly", "UnderWorldCheck", "UpdateGroundTilt", "UpdateRotation" })
            {
                MethodInfo method = AccessTools.Method(typeof(Character), name);
                if (method != null)
                {
                    yield return method;
                }
            }
        }

        /// <summary>
        /// Returning false skips the method. This happens when the character is a sailing pilot, is
        /// held by the region loading guard, or has health state with a carrier, ground physics or
        /// a rest bed. A character with no BodyHealth runs normally unless one of the first two
        /// holds.
        /// </summary>
        static bool Prefix(Character __instance)
        {
            BodyHealth patient = BodyHealth.Of(__instance);
            return !StrategicSailing.IsPilot(__instance) && !RegionLoadingGuard.Holding(__instance)
                && (patient == null || (!patient.Carrier && !patient.GroundPhysics && !patient.RestBed));
        }
    }

    // Wounded agents remain alive for script cleanup but must not feed death-pile or aggro state.
    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), typeof(Character), typeof(Character))]
    static class IgnoreDownedEnemies
    {
        /// <summary>
        /// Only ever turns true into false, and only once the plugin is ready. __0 and __1 are the
        /// two characters passed to IsEnemy; either being downed or held is enough.
        /// </summary>
        static void Postfix(Character __0, Character __1, ref bool __result)
        {
            if (__result && Plugin.Ready && (BodyHealth.Incapacitated(__0) || BodyHealth.Incapacitated(__1)
                || RegionLoadingGuard.Holding(__0) || RegionLoadingGuard.Holding(__1)))
            {
                __result = false;
            }
        }
    }

    /// <summary>
    /// Gives each actor a leased target, spreading actors over targets and keeping existing
    /// pairings stable. The alive predicate decides when entries and candidates drop out.
    /// </summary>
    public sealed class DuelLedger<T> where T : class
    {
        sealed class Entry
        {
            /// <summary>
            /// The actor's chosen target, which stays valid until the lease time stored in Until.
            /// </summary>
            public T Target;
            public float Until;
        }
        readonly Func<T, bool> alive;
        readonly Dictionary<T, Entry> entries = new Dictionary<T, Entry>();
        readonly Dictionary<T, int> loads = new Dictionary<T, int>();
        /// <summary>
        /// Keys are collected here first and removed afterwards, because a Dictionary cannot be
        /// changed while it is being enumerated.
        /// </summary>
        readonly List<T> removed = new List<T>();

        public DuelLedger(Func<T, bool> alive)
        {
            this.alive = alive;
        }
        public void Clear()
        {
            entries.Clear();
            loads.Clear();
            removed.Clear();
        }

        /// <summary>
        /// Drops the actor's own lease. Leases other actors hold on it are cleared later by Prune,
        /// once the alive check fails.
        /// </summary>
        public void Release(T actor)
        {
            if (actor != null)
            {
                entries.Remove(actor);
            }
        }

        /// <summary>
        /// Removes a lease when its actor or target fails the alive check, or when its time has
        /// passed. A lease ending exactly at now still survives this call.
        /// </summary>
        public void Prune(float now)
        {
            removed.Clear();
            foreach (KeyValuePair<T, Entry> pair in entries)
            {
                if (!alive(pair.Key) || !alive(pair.Value.Target) || pair.Value.Until < now)
                {
                    removed.Add(pair.Key);
                }
            }
            foreach (T key in removed)
            {
                entries.Remove(key);
            }
            removed.Clear();
        }

        /// <summary>
        /// Picks the candidate with the fewest other actors on it. Ties go first to a candidate
        /// already targeting this actor, then to the current target, then to the nearest one. For
        /// example, A with load 0 at 10 m beats B with load 1 at 3 m. The winner gets a 4 s lease;
        /// if nothing qualifies, the lease is released.
        /// </summary>
        public T Choose(T actor, IEnumerable<T> candidates, Func<T, float> distance, float now)
        {
            Prune(now);
            if (!alive(actor))
            {
                return null;
            }
            Entry current;
            entries.TryGetValue(actor, out current);
            loads.Clear();
            foreach (KeyValuePair<T, Entry> pair in entries)
            {
                // The actor's own lease is left out of the count. Otherwise its current target
                // would always look one actor busier and would lose the tie to a fresh target.
                if (ReferenceEquals(pair.Key, actor))
                {
                    continue;
                }
                // Counts, for each target, how many other actors currently hold a lease on it.
                int load; loads.TryGetValue(pair.Value.Target, out load); loads[pair.Value.Target] = load + 1;
            }
            T best = null; int bestLoad = int.MaxValue; int bestKind = int.MaxValue; float bestDistance = float.MaxValue;
            foreach (T target in candidates)
            {
                // Null, the actor itself and dead candidates are never chosen.
                if (target == null || ReferenceEquals(target, actor) || !alive(target))
                {
                    continue;
                }
                int load; loads.TryGetValue(target, out load);
                Entry targetEntry;
                int kind = entries.TryGetValue(target, out targetEntry) && ReferenceEquals(targetEntry.Target, actor)
                    ? 0 : current != null && ReferenceEquals(current.Target, target) ? 1 : 2;
                float gap = distance(target);
                // Strict comparisons let the earlier candidate win an exact tie on load, kind and
                // distance, so the result depends on the order of candidates.
                if (load < bestLoad || load == bestLoad && (kind < bestKind || kind == bestKind && gap < bestDistance))
                {
                    best = target; bestLoad = load; bestKind = kind; bestDistance = gap;
                }
            }
            if (best != null)
            {
                if (current == null)
                {
                    // An existing entry object is reused, so re-choosing each tick allocates
                    // nothing.
                    current = new Entry();
                }
                current.Target = best;
                // Each successful call renews the lease for 4 s from now.
                current.Until = now + 4f;
                entries[actor] = current;
            }
            else
            {
                Release(actor);
            }
            loads.Clear();
            return best;
        }
    }

    // Distributed pack authority: each squad owns its clock, recruits remain independently assignable.
    public sealed class AttackClock<T> where T : class
    {
        readonly Dictionary<T, float> last = new Dictionary<T, float>();
        readonly List<T> removed = new List<T>();

        public void Clear()
        {
            last.Clear();
            removed.Clear();
        }

        public int Count
        {
            get { return last.Count; }
        }

        /// <summary>
        /// Drops actors that fail the alive check, or whose last attack is more than retention
        /// seconds old. An entry exactly retention old is kept.
        /// </summary>
        public void Prune(float now, float retention, Func<T, bool> alive)
        {
            removed.Clear();
            foreach (KeyValuePair<T, float> pair in last)
            {
                if (!alive(pair.Key) || now - pair.Value > retention)
                {
                    removed.Add(pair.Key);
                }
            }
            foreach (T key in removed)
            {
                last.Remove(key);
            }
            removed.Clear();
        }

        /// <summary>
        /// Example with interval 1.5: an actor last committed at 10.0 is refused at 11.2. Once its
        /// own wait is over, it is also refused if the target has a committed time here less than
        /// 0.8 s old. A null or untracked target never blocks.
        /// </summary>
        public bool Ready(T actor, T target, float now, float interval)
        {
            float previous;
            if (last.TryGetValue(actor, out previous) && now - previous < interval)
            {
                return false;
            }
            float targetPrevious;
            return target == null || !last.TryGetValue(target, out targetPrevious) || now - targetPrevious >= 0.8f;
        }

        public void Commit(T actor, float now)
        {
            // Overwrites any earlier time, so only the most recent attack counts.
            last[actor] = now;
        }
    }

    // The captain never opens a ladder. Player transitions can rebind him to the already loaded instance.
    // Touch teleports stay non-recursive and do not let region streaming depenetrate him from the holder.
    [HarmonyPatch(typeof(Teleport), "OnTriggerEnter")]
    static class RecruitsDungeonTrigger
    {
        /// <summary>
        /// When a recruited non-player humanoid that is not held walks into a teleport trigger, the
        /// teleport is used on its behalf. That leads into the TeleportTo prefix below.
        /// </summary>
        static void Postfix(Teleport __instance, Collider __0)
        {
            if (!Plugin.Ready || !Plugin.Strategic || !__0)
            {
                return;
            }
            Humanoid walker = __0.GetComponentInParent<Humanoid>();
            if (!walker || walker is Player || walker.GetComponent<SquadAgent>()?.Recruited != true
                || RegionLoadingGuard.Holding(walker))
            {
                return;
            }
            // Leave the player's own ladder impossible to miss: recruits move with him and cross after it.
            __instance.Interact(walker, false, false);
        }
    }

    [HarmonyPatch(typeof(Character), "TeleportTo", typeof(Vector3), typeof(Quaternion), typeof(bool))]
    static class RecruitsEnterDungeon
    {
        /// <summary>
        /// Replaces Character.TeleportTo for recruited non-players and always skips the original.
        /// Refusals report false. A success moves the transform, rigidbody and owned network
        /// position directly, then reports arrival.
        /// </summary>
        static bool Prefix(Character __instance, Vector3 __0, Quaternion __1, ref bool __result)
        {
            if (!Plugin.Ready || !Plugin.Strategic || __instance is Player || __instance.GetComponent<SquadAgent>()?.Recruited != true)
            {
                return true;
            }
            // Every vanilla ladder/portal route now enters here. Block spatial refusal before changing state.
            __result = false;
            if (BodyHealth.Incapacitated(__instance) || PrisonerCustody.Held(__instance))
            {
                return false;
            }
            DungeonTransit transit = __instance.GetComponent<DungeonTransit>();
            if (!transit)
            {
                transit = __instance.gameObject.AddComponent<DungeonTransit>();
            }
            // Four-second cooldown per recruit. After a teleport at t=100, Until becomes 104, so a
            // trigger at t=102 is refused.
            if (Time.time < transit.Until)
            {
                return false;
            }
            transit.Until = Time.time + 4f;
            // Halting first stops current orders from acting on the old position after the jump.
            Plugin.Instance.HaltForCarry(__instance);
            // Transform and rigidbody are both set. Setting only one would let the physics step
            // pull the character back.
            __instance.transform.SetPositionAndRotation(__0, __1);
            __instance.SetLookDir(__1 * Vector3.forward);
            Rigidbody body = __instance.GetComponent<Rigidbody>();
            if (body)
            {
                body.position = __0;
                body.rotation = __1;
                if (!body.isKinematic)
                {
                    body.linearVelocity = Vector3.zero;
                    body.angularVelocity = Vector3.zero;
                }
            }
            ZNetView netView = __instance.GetComponent<ZNetView>();
            // Only the owning client writes the network position, and only through a valid view.
            if (netView && netView.IsValid() && netView.IsOwner())
            {
                netView.GetZDO().SetPosition(__0);
            }
            // The loading guard, if present, is told the new spot so it tracks the destination
            // region.
            __instance.GetComponent<RegionLoadingGuard>()?.Relocate(__0);
            Plugin.Instance.DungeonArrival(__instance, __0);
            __result = true;
            return false;
        }
    }

    // Holds a recruit's transit cooldown and waits for the player's own arrival to settle.
    public sealed class DungeonTransit : MonoBehaviour
    {
        public float Until;
        Vector3 arrival;
        bool pending;
        float deadline;

        /// <summary>
        /// Arms a single arrival report with a 45 s real-time limit; calling it again replaces the
        /// target point and restarts the limit.
        /// </summary>
        public void FollowArrival(Vector3 point)
        {
            arrival = point;
            pending = true;
            deadline = Time.unscaledTime + 45f;
        }

        void Update()
        {
            if (!pending)
            {
                return;
            }
            Player player = GetComponent<Player>();
            // Gives up if the plugin is not ready or not strategic, if there is no Player on this
            // object, or if the limit has passed.
            if (!Plugin.Ready || !Plugin.Strategic || !player || Time.unscaledTime > deadline)
            {
                pending = false;
                return;
            }
            // Waits while the teleport is still running, or while the player is more than 10 m
            // (100 is 10 squared) from the target point.
            if (player.IsTeleporting() || (transform.position - arrival).sqrMagnitude > 100f)
            {
                return;
            }
            pending = false;
            Plugin.Instance.DungeonArrival(player, transform.position);
        }
    }

    [HarmonyPatch(typeof(Player), "TeleportTo", typeof(Vector3), typeof(Quaternion), typeof(bool))]
    static class FollowSurvivorDungeonArrival
    {
        /// <summary>
        /// After a successful player teleport in strategic mode, it arms the player's
        /// DungeonTransit so arrival is reported once the player settles. Nothing happens while
        /// SquadPortal.Actor is set.
        /// </summary>
        static void Postfix(Player __instance, Vector3 __0, bool __result)
        {
            if (!__result || SquadPortal.Actor || !Plugin.Ready || !Plugin.Strategic)
            {
                return;
            }
            DungeonTransit transit = __instance.GetComponent<DungeonTransit>();
            if (!transit)
            {
                transit = __instance.gameObject.AddComponent<DungeonTransit>();
            }
            transit.FollowArrival(__0);
        }
    }

    // Vanilla catacomb doors write their destination into m_targetPoint. Hide every other instance
    // even when its actual interior is more than one room wide and starts below the built roof.
    [HarmonyPatch(typeof(Teleport), "Interact")]
    static class RegisterDungeonInterior
    {
        /// <summary>
        /// Reads Teleport's private destination by reflection. It registers the destination's
        /// Location, or else its DungeonGenerator, or else its direct parent, as a root to clip.
        /// </summary>
        static void Prefix(Teleport __instance)
        {
            Teleport target = AccessTools.Field(typeof(Teleport), "m_targetPoint").GetValue(__instance) as Teleport;
            if (!target)
            {
                return;
            }
            Location location = target.GetComponentInParent<Location>();
            DungeonGenerator generator = target.GetComponentInParent<DungeonGenerator>();
            DungeonCutaway.Register(location ? location.transform : generator ? generator.transform : target.transform.parent);
        }
    }

    [HarmonyPatch(typeof(Room), "Awake")]
    static class RegisterRtsDungeonRooms
    {
        /// <summary>
        /// Every Room registers itself as it wakes, so generated rooms are clip roots without any
        /// teleport being used.
        /// </summary>
        static void Postfix(Room __instance)
        {
            DungeonCutaway.Register(__instance.transform);
        }
    }

    // Hides the ceiling and far walls of an interior being commanded in real time. Mesh-only:
    // the player's collider remains global, and we never enable any other Room script.
    public static class DungeonCutaway
    {
        sealed class Entry
        {
            /// <summary>
            /// Vertices holds the readable copy's local positions; each rebuild starts from these.
            /// Indices holds its triangle list for each submesh.
            /// </summary>
            public MeshFilter Filter;
            public Renderer Renderer;
            public Mesh Original, Clipped;
            public Vector3[] Vertices;
            public int[][] Indices;
            public ShadowCastingMode Shadow;
            /// <summary>
            /// Off and Shadow are the renderer's original settings. Failed marks a mesh that could
            /// not be copied, so it is never retried while the entry lives.
            /// </summary>
            public bool Off, Failed;
            /// <summary>
            /// Seen is the generation of the last pass that reached this entry. Plane is the height
            /// the Clipped mesh was last built for.
            /// </summary>
            public int Seen;
            public float Plane = float.NaN;
            public readonly CanopyShadow ShadowCopy = new CanopyShadow();
        }

        /// <summary>
        /// Registered clip roots. Destroyed ones are pruned in each pass and in Clear.
        /// </summary>
        static readonly HashSet<Transform> roots = new HashSet<Transform>();
        /// <summary>
        /// Renderer lists cached per root on first use, including inactive children; they are
        /// refreshed only after Clear.
        /// </summary>
        static readonly Dictionary<Transform, MeshRenderer[]> renderers = new Dictionary<Transform, MeshRenderer[]>();
        static readonly Dictionary<Renderer, Entry> entries = new Dictionary<Renderer, Entry>();
        static readonly List<Renderer> stale = new List<Renderer>();
        static float next;
        /// <summary>
        /// Rises by one each 0.5 s pass. Entries whose Seen differs from it were not reached and
        /// are restored.
        /// </summary>
        static int generation;
        static bool active;
        static float plane;

        public static void Register(Transform root)
        {
            if (root)
            {
                roots.Add(root);
            }
        }

        /// <summary>
        /// Puts back the original mesh, shadow mode and render switch, clears the shadow copy, and
        /// destroys the clipped mesh.
        /// </summary>
        static void Restore(Entry entry)
        {
            if (entry.Filter)
            {
                entry.Filter.sharedMesh = entry.Original;
            }
            if (entry.Renderer)
            {
                entry.Renderer.shadowCastingMode = entry.Shadow;
                entry.Renderer.forceRenderingOff = entry.Off;
            }
            // Only the exact filter substitution moved us to a detached surface.
            entry.ShadowCopy.Clear();
            if (entry.Clipped)
            {
                UnityEngine.Object.Destroy(entry.Clipped);
            }
        }

        /// <summary>
        /// Undoes every change. Live roots stay registered, and next is reset so the next enabled
        /// Update rebuilds at once.
        /// </summary>
        public static void Clear()
        {
            foreach (Entry entry in entries.Values)
            {
                Restore(entry);
            }
            entries.Clear();
            renderers.Clear();
            roots.RemoveWhere(delegate (Transform root) { return !root; });
            active = false;
            next = 0f;
        }

        /// <summary>
        /// Meant to be called often. The plane follows the focus each call (focus y 10 gives plane
        /// 11.8), but meshes are rebuilt only every 0.5 s of real time.
        /// </summary>
        public static void Update(bool enabled, Vector3 focus)
        {
            if (!enabled || !Character.InInterior(focus))
            {
                Clear();
                return;
            }
            active = true;
            plane = focus.y + 1.8f;
            if (Time.unscaledTime < next)
            {
                return;
            }
            next = Time.unscaledTime + 0.5f;
            generation++;
            roots.RemoveWhere(delegate (Transform root) { return !root; });
            foreach (Transform root in roots)
            {
                // A Room instance can be disabled behind a stone hatch; never clip that vessel.
                if (!root.gameObject.activeInHierarchy || (!Character.InInterior(root.position) && root.GetComponent<Room>()))
                {
                    continue;
                }
                MeshRenderer[] roomRenderers;
                if (!renderers.TryGetValue(root, out roomRenderers))
                {
                    renderers[root] = roomRenderers = root.GetComponentsInChildren<MeshRenderer>(true);
                }
                foreach (MeshRenderer renderer in roomRenderers)
                {
                    // Actual room interior stretches above the base model's roof; don't ignore a high-sky segment.
                    if (!renderer || !renderer.gameObject.activeInHierarchy || renderer.name == "VS_LeafShadow"
                        || renderer.GetComponentInParent<Character>() || renderer.GetComponentInParent<DownedBodyProxy>() || (renderer.bounds.ClosestPoint(focus) - focus).sqrMagnitude > 1600f)
                    {
                        continue;
                    }
                    // A renderer entirely below plane + 0.02 needs no change. Skipping it leaves
                    // its entry unseen, so the stale sweep restores it.
                    if (renderer.bounds.max.y <= plane + 0.02f)
                    {
                        continue;
                    }
                    MeshFilter filter = renderer.GetComponent<MeshFilter>();
                    if (!filter || !filter.sharedMesh)
                    {
                        continue;
                    }
                    Entry entry;
                    // The first sighting captures the untouched mesh and render state before
                    // anything is changed.
                    if (!entries.TryGetValue(renderer, out entry))
                    {
                        entry = new Entry { Renderer = renderer, Filter = filter, Original = filter.sharedMesh,
                            Shadow = renderer.shadowCastingMode, Off = renderer.forceRenderingOff };
                        entries[renderer] = entry;
                    }
                    // Framework clear of shared room-source meshes may not be writable.
                    entry.Seen = generation;
                    if (entry.Failed)
                    {
                        continue;
                    }
                    // Fully above the plane: the original mesh goes back. A renderer that casts
                    // shadows becomes shadows-only; one that cast none is turned off.
                    if (renderer.bounds.min.y >= plane)
                    {
                        // Fully-collapsing runs may not even be represented by world moss.
                        // Split a render/shadow-only wall segment at the debug plane rather
                        // than using a per-room shader, which would desynchronize meshes.
                        if (entry.Clipped)
                        {
                            filter.sharedMesh = entry.Original; // remove moss before its support
                        }
                        if (entry.Shadow == ShadowCastingMode.Off)
                        {
                            // Casting an invisible ceiling would touch exactly the RTS plane.
                            renderer.forceRenderingOff = true;
                        }
                        else
                        {
                            renderer.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
                        }
                        continue;
                    }
                    // A ceiling returning after a shadows-only segment must not touch the
                    // dark shadow-only silhouette; restore its genuinely visible sibling first.
                    renderer.shadowCastingMode = entry.Shadow; renderer.forceRenderingOff = entry.Off;
                    // The clipped mesh is reused while the plane has moved less than 0.25. One
                    // built at 11.8 still serves at 11.95, but not at 12.1.
                    if (entry.Clipped && Mathf.Abs(entry.Plane - plane) < 0.25f && filter.sharedMesh == entry.Clipped)
                    {
                        continue;
                    }
                    // A readable copy is made once per entry. If it fails, the entry is marked
                    // Failed, logged, and left unclipped.
                    if (!entry.Clipped)
                    {
                        try
                        {
                            Vector2[] uv;
                            // The mesh may not be CPU-readable; an explicit readable copy keeps textures.
                            entry.Clipped = CanopyAtlas.ReadableCopy(entry.Original, out uv, out entry.Indices);
                            entry.Vertices = entry.Clipped.vertices;
                        }
                        catch (Exception error)
                        {
                            entry.Failed = true;
                            Plugin.Instance?.MedicalLog("Recorte da sala indisponível em " + entry.Original.name + ": " + error.Message);
                            continue;
                        }
                        // The renderer can still use the original non-readable mesh. A second set
                        // keeps moss/ivy's source geometry, including any foliage colliding with
                        // the plane, authoritative for shadows after upward deformation.
                        entry.ShadowCopy.Set(renderer, renderer.sharedMaterials, true);
                    }
                    // Each rebuild starts from the pristine vertices, so clamping at a new plane
                    // does not build on the last one.
                    Vector3[] clipped = (Vector3[])entry.Vertices.Clone();
                    float[] original = new float[clipped.Length];
                    for (int i = 0; i < clipped.Length; i++)
                    {
                        // Preserve arbitrary model transforms; never assume a flat world origin.
                        Vector3 world = filter.transform.TransformPoint(clipped[i]);
                        original[i] = world.y;
                        if (world.y > plane)
                        {
                            world.y = plane;
                            clipped[i] = filter.transform.InverseTransformPoint(world);
                        }
                    }
                    entry.Clipped.vertices = clipped;
                    for (int s = 0; s < entry.Indices.Length; s++)
                    {
                        int[] source = entry.Indices[s];
                        List<int> triangles = new List<int>();
                        for (int i = 0; i + 2 < source.Length; i += 3)
                        {
                            // Discard triangles whose support crossed the plane: moss/ivy over a
                            // clipped stone wall must not be left floating in the shadow mesh.
                            if (original[source[i]] < plane - 0.02f || original[source[i + 1]] < plane - 0.02f
                                || original[source[i + 2]] < plane - 0.02f)
                            {
                                triangles.Add(source[i]); triangles.Add(source[i + 1]); triangles.Add(source[i + 2]);
                            }
                        }
                        // Bounds are not recalculated here; the next step copies the original
                        // bounds, so culling matches the unclipped mesh.
                        entry.Clipped.SetTriangles(triangles, s, false);
                    }
                    entry.Clipped.bounds = entry.Original.bounds;
                    filter.sharedMesh = entry.Clipped;
                    entry.Plane = plane;
                }
            }
            // Sweep: renderers that were destroyed or not reached in this pass are restored and
            // forgotten.
            stale.Clear();
            foreach (KeyValuePair<Renderer, Entry> pair in entries)
            {
                if (!pair.Key || pair.Value.Seen != generation)
                {
                    stale.Add(pair.Key);
                }
            }
            foreach (Renderer renderer in stale)
            {
                Restore(entries[renderer]);
                entries.Remove(renderer);
            }
            stale.Clear();
        }

        // Preserve ordinary overhead solids. Nearby settlement scenery is not a
        // ceiling and may need to capture the same click before a combat raycast hits terrain.
        public static bool FilterHit(Ray ray, ref RaycastHit hit)
        {
            if (!active || hit.point.y < plane || ray.direction.y >= -0.001f || !hit.collider)
            {
                return true;
            }
            if (!hit.collider.GetComponentInParent<Room>() && !Character.InInterior(hit.point))
            {
                return true;
            }
            // Continue from the near debug surface; never move the ray into far terrain.
            // A tiny negative ray distance can occur when squad command starts exactly on the plane.
            float distanceToPlane = (plane - 0.03f - ray.origin.y) / ray.direction.y;
            if (distanceToPlane < 0f || distanceToPlane > 300f)
            {
                // A start behind the origin or beyond 300 m rejects the hit instead of searching
                // further.
                return false;
            }
            RaycastHit next;
            // Re-casts only against the same collider, from the plane over the ray length left, so
            // other colliders are never picked up.
            if (!hit.collider.Raycast(new Ray(ray.GetPoint(distanceToPlane), ray.direction), out next, 300f - distanceToPlane))
            {
                return false;
            }
            hit = next;
            hit.distance += distanceToPlane;
            // The distance is made relative to the original origin again, and the hit counts only
            // if it now lies below the plane.
            return hit.point.y < plane;
        }
    }

    // Finds the breakable part of a dwarven crate from any of its colliders.
    static class DvergrCrate
    {
        /// <summary>
        /// Walks up from the hit collider, removing any "(" suffix and trailing spaces, so
        /// "dvergrprops_crate (3)" matches. It returns the first matching object's WearNTear, or
        /// else its Destructible; with no match it returns null.
        /// </summary>
        internal static Component Find(Collider hit)
        {
            if (!hit)
            {
                return null;
            }
            for (Transform current = hit.transform; current; current = current.parent)
            {
                string name = current.name;
                int suffix = name.IndexOf('(');
                if (suffix >= 0)
                {
                    name = name.Substring(0, suffix);
                }
                name = name.TrimEnd();
                if (name == "dvergrprops_crate" || name == "dvergrprops_crate_ashlands")
                {
                    Component crate = current.GetComponent<WearNTear>();
                    if (ReferenceEquals(crate, null))
                    {
                        crate = current.GetComponent<Destructible>();
                    }
                    return crate;
                }
            }
            return null;
        }
    }
}
