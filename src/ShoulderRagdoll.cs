/*
 * Turns an animated model into a physics ragdoll and puts it back afterward. Begin finds a pelvis
 * or hips root and picks up to 18 torso and limb bones. It disables the Animator, snapshots the
 * local pose of every transform under the model, and adds rigidbodies and character joints. In
 * carried mode the torso bodies stay kinematic, and FixedUpdate drives them into a pose across the
 * carrier's shoulder while the limbs swing on their joints. Ground branches add capsule colliders
 * and can pin the hips to a bed. Release removes the added components and restores the pose and
 * Animator, and OnDisable calls it.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimSquad
{
    public sealed class ShoulderRagdoll : MonoBehaviour
    {
        /// <summary>
        /// One simulated bone; Offset and Orientation are its position and rotation relative to the
        /// hips, captured once in Begin.
        /// </summary>
        private sealed class Bone
        {
            public Transform Transform;
            public Rigidbody Body;
            public CharacterJoint Joint;
            public Vector3 Offset;
            public Quaternion Orientation;
            public bool Torso;
            public Collider Collider;
        }

        /// <summary>
        /// bones[0] is always the hips, because the chosen list starts with the root.
        /// </summary>
        private readonly List<Bone> bones = new List<Bone>();
        /// <summary>
        /// Local pose snapshot of every transform under the model, with the same indices in all
        /// three arrays, restored in Release.
        /// </summary>
        private Transform[] transforms;
        private Vector3[] positions;
        private Quaternion[] rotations;
        private Animator animator;
        /// <summary>
        /// The Animator's enabled state before Begin, so Release can restore it rather than simply
        /// turning it on.
        /// </summary>
        private bool animatorEnabled;
        private BodyHealth carrier;
        private Rigidbody hips;
        private Bed bed;
        /// <summary>
        /// Reused buffers for MoveRoot.
        /// </summary>
        private Vector3[] worldPositions;
        private Quaternion[] worldRotations;
        /// <summary>
        /// Instance ids of foreign colliders already ignored, so repeated calls do not repeat the
        /// pairwise IgnoreCollision work.
        /// </summary>
        private readonly HashSet<int> ignoredCharacters = new HashSet<int>();
        public bool Running { get; private set; }
        public bool Ground { get; private set; }
        public Vector3 PhysicalPosition => hips ? hips.position : transform.position;

        /// <summary>
        /// Moves the whole ragdoll rigidly onto a bed and makes the hips kinematic while a bed is
        /// set. turn takes the current hips rotation to the bed rotation tilted 90° about X. Each
        /// body's offset from the old hips position is turned and placed around a point 0.25 m
        /// above the spawn point.
        /// </summary>
        public void SetBed(Bed value)
        {
            if (bed == value) return;
            bed = value;
            // Without hips, for example before Begin, only the bed reference is stored.
            if (!hips) return;
            hips.isKinematic = value;
            if (!value) return;
            Transform target = value.m_spawnPoint ? value.m_spawnPoint : value.transform;
            Vector3 point = target.position + Vector3.up * 0.25f;
            Quaternion turn = target.rotation * Quaternion.Euler(90f, 0f, 0f) *
                Quaternion.Inverse(hips.rotation);
            // old and turn are both captured before the loop, so every body is moved relative to
            // the original hips pose even though the hips move too.
            Vector3 old = hips.position;
            for (int i = bones.Count - 1; i >= 0; i--)
            {
                Rigidbody body = bones[i].Body;
                body.position = point + turn * (body.position - old);
                body.rotation = turn * body.rotation;
                // Velocities are cleared only on dynamic bodies.
                if (!body.isKinematic)
                {
                    body.linearVelocity = Vector3.zero;
                    body.angularVelocity = Vector3.zero;
                }
            }
        }
        /// <summary>
        /// Ground mode only: stops the ragdoll's colliders from hitting other characters within 10
        /// m (squared distance 100). The ragdoll's own colliders are skipped.
        /// </summary>
        public void IgnoreCharacters()
        {
            if (!Ground) return;
            foreach (Character other in Character.GetAllCharacters())
            {
                if (!other || (other.transform.position - transform.position).sqrMagnitude >= 100f)
                    continue;
                foreach (Collider collider in other.GetComponentsInChildren<Collider>())
                {
                    if (!collider || collider.transform.IsChildOf(transform) ||
                        !ignoredCharacters.Add(collider.GetInstanceID())) continue;
                    foreach (Bone bone in bones)
                        if (bone.Collider)
                            Physics.IgnoreCollision(bone.Collider, collider, true);
                }
            }
        }
        /// <summary>
        /// Moves the root transform without moving the simulated bodies. World poses are saved
        /// first and written back afterward, so children driven by physics are not dragged along.
        /// </summary>
        public void MoveRoot(Vector3 point)
        {
            // Moves shorter than 5 cm (0.05² = 0.0025) are ignored.
            if ((transform.position - point).sqrMagnitude < 0.0025f) return;
            // Buffers are reallocated only when the bone count changes.
            if (worldPositions == null || worldPositions.Length != bones.Count)
            {
                worldPositions = new Vector3[bones.Count];
                worldRotations = new Quaternion[bones.Count];
            }
            Vector3[] points = worldPositions;
            Quaternion[] turns = worldRotations;
            for (int i = 0; i < bones.Count; i++)
            {
                points[i] = bones[i].Body.position;
                turns[i] = bones[i].Body.rotation;
            }
            transform.position = point;
            for (int i = 0; i < bones.Count; i++)
            {
                bones[i].Body.position = points[i];
                bones[i].Body.rotation = turns[i];
            }
        }
        /// <summary>
        /// Normalizes bone names for matching; "Left_Upper Arm" becomes "leftupperarm".
        /// </summary>
        private static string Clean(string name)
        {
            return name.ToLowerInvariant().Replace("_", "").Replace(" ", "");
        }
        /// <summary>
        /// Returns true when the ragdoll is already running, and false when given no model or no
        /// support.
        /// </summary>
        public bool Begin(Animator model, BodyHealth support, bool ground = false)
        {
            if (ground) return false;
            if (Running) return true;
            if (!model || (!support && !ground)) return false;
            Ground = ground;
            Transform[] found = model.GetComponentsInChildren<Transform>(true);
            Transform root = null;
            foreach (Transform bone in found)
            {
                string n = Clean(bone.name);
                // The first transform in hierarchy order whose name contains "pelvis" or ends in
                // "hips" or "hip" becomes the root.
                if (n.Contains("pelvis") || n.EndsWith("hips") || n.EndsWith("hip"))
                { root = bone; break; }
            }
            if (!root) return false;
            List<Transform> chosen = new List<Transform> { root };
            foreach (Transform bone in found)
            {
                // Only descendants of the root are considered.
                if (bone == root || !bone.IsChildOf(root)) continue;
                string n = Clean(bone.name);
                // Detail bones are rejected before the keep-list is checked, so a name such as
                // "lefthandindex1" is dropped even though it contains "hand".
                if (n.Contains("twist") || n.Contains("finger") || n.Contains("thumb") ||
                    n.Contains("index") || n.Contains("toe")) continue;
                if (n.Contains("spine") || n.Contains("chest") || n.Contains("head") ||
                    n.Contains("neck") || n.Contains("upperarm") || n.Contains("forearm") ||
                    n.EndsWith("arm") || n.Contains("thigh") || n.Contains("calf") ||
                    n.Contains("upperleg") || n.Contains("lowerleg") || n.EndsWith("leg"))
                    if (chosen.Count < 18) chosen.Add(bone);
            }
            // At least five bones and one spine or chest bone are required; otherwise the model is
            // left untouched.
            if (chosen.Count < 5 || !chosen.Exists(t => Clean(t.name).Contains("spine") || Clean(t.name).Contains("chest"))) return false;
            foreach (Transform bone in chosen)
                if (bone.GetComponent<Rigidbody>() || bone.GetComponent<Joint>()) return false;
            animator = model;
            animatorEnabled = model.enabled;
            model.enabled = false;
            carrier = support;
            // All transforms are snapshotted, not only the chosen ones, since the limbs move
            // freely while the ragdoll runs.
            transforms = found;
            positions = new Vector3[found.Length];
            rotations = new Quaternion[found.Length];
            for (int i = 0; i < found.Length; i++)
            {
                positions[i] = found[i].localPosition;
                rotations[i] = found[i].localRotation;
            }
            Running = true;
            foreach (Transform transform in chosen)
            {
                Rigidbody body = transform.gameObject.AddComponent<Rigidbody>();
                bones.Add(new Bone { Transform = transform, Body = body });
                // Every body starts kinematic, so the joints are created before anything
                // simulates.
                body.isKinematic = true;
                body.mass = 1f;
                body.useGravity = true;
                body.linearDamping = 2f;
                body.angularDamping = 4f;
                body.maxAngularVelocity = 6f;
                // A fixed inertia tensor replaces the one Unity would derive from colliders.
                body.inertiaTensor = Vector3.one * 0.03f;
            }
            hips = bones[0].Body;
            foreach (Bone bone in bones)
            {
                string name = Clean(bone.Transform.name);
                bone.Torso = bone.Body == hips || name.Contains("spine") || name.Contains("chest");
                // Offset example: a bone 0.3 m directly above the hips, with hips rotation
                // identity, stores (0, 0.3, 0).
                bone.Offset = Quaternion.Inverse(hips.rotation) *
                    (bone.Body.position - hips.position);
                bone.Orientation = Quaternion.Inverse(hips.rotation) * bone.Body.rotation;
            }
            foreach (Bone bone in bones)
            {
                // The hips never get a joint. In carried mode torso bones get none either, because
                // FixedUpdate positions them directly.
                if (bone.Body == hips || (!Ground && bone.Torso)) continue;
                Bone parent = null;
                // Walks up to the nearest ancestor that is itself a simulated bone, falling back
                // to the hips.
                for (Transform p = bone.Transform.parent; p && parent == null; p = p.parent)
                    parent = bones.Find(b => b.Transform == p);
                if (parent == null) parent = bones[0];
                CharacterJoint joint = bone.Transform.gameObject.AddComponent<CharacterJoint>();
                joint.connectedBody = parent.Body;
                joint.enableCollision = false;
                joint.enablePreprocessing = false;
                joint.enableProjection = true;
                joint.projectionDistance = 0.1f;
                joint.projectionAngle = 15f;
                // Twist is limited to ±35°; swing to 65° and 50°.
                joint.lowTwistLimit = new SoftJointLimit { limit = -35f };
                joint.highTwistLimit = new SoftJointLimit { limit = 35f };
                joint.swing1Limit = new SoftJointLimit { limit = 65f };
                joint.swing2Limit = new SoftJointLimit { limit = 50f };
                bone.Joint = joint;
            }
            foreach (Bone bone in bones)
                if (Ground || !bone.Torso) bone.Body.isKinematic = false;
            if (Ground)
            {
                foreach (Bone bone in bones)
                {
                    CapsuleCollider capsule = bone.Transform.gameObject.AddComponent<CapsuleCollider>();
                    capsule.radius = bone.Body == hips ? 0.16f : 0.09f;
                    capsule.height = bone.Body == hips ? 0.4f : 0.32f;
                    // Direction 1 aligns each capsule with its bone's local Y axis.
                    capsule.direction = 1;
                    bone.Collider = capsule;
                }
                // Each pair of the ragdoll's own capsules is told to ignore the other.
                for (int i = 0; i < bones.Count; i++)
                    for (int j = i + 1; j < bones.Count; j++)
                        Physics.IgnoreCollision(bones[i].Collider, bones[j].Collider, true);
                IgnoreCharacters();
            }
            Running = true;
            return true;
        }
        private void FixedUpdate()
        {
            // Skipped when not running or while time is stopped.
            if (!Running || !hips || Time.timeScale <= 0f) return;
            if (Ground)
            {
                // On a bed the hips are pinned each physics step, to the same point and tilt
                // SetBed uses.
                if (bed)
                {
                    Transform target = bed.m_spawnPoint ? bed.m_spawnPoint : bed.transform;
                    Vector3 point = target.position + Vector3.up * 0.25f;
                    Quaternion turn = target.rotation * Quaternion.Euler(90f, 0f, 0f);
                    hips.MovePosition(point);
                    hips.MoveRotation(turn);
                }
                return;
            }
            if (!carrier) return;
            // The shoulder point is the carrier's head lowered 0.22 m, moved 0.2 m right and 0.22
            // m back. The pose turns the carrier's rotation 10° about X and 90° about Z, so the
            // body lies across the shoulder.
            Vector3 aim = CharacterAnchor.Head(carrier.Body) - Vector3.up * 0.22f +
                carrier.transform.right * 0.2f - carrier.transform.forward * 0.22f;
            Quaternion pose = carrier.transform.rotation * Quaternion.Euler(10f, 0f, 90f);
            foreach (Bone bone in bones)
            {
                if (!bone.Torso || !bone.Body) continue;
                // Each torso bone's hips-relative offset from Begin is re-expressed in this pose,
                // so the torso keeps its shape as one rigid piece.
                bone.Body.MovePosition(aim + pose * bone.Offset);
                bone.Body.MoveRotation(pose * bone.Orientation);
            }
        }
        /// <summary>
        /// Does nothing unless running. Colliders are disabled before Destroy, since Destroy takes
        /// effect later in the frame. Joints are disconnected and bodies made kinematic for the
        /// same reason.
        /// </summary>
        public void Release()
        {
            if (!Running) return;
            Running = false;
            foreach (Bone bone in bones)
            {
                if (bone.Collider)
                {
                    bone.Collider.enabled = false;
                    Destroy(bone.Collider);
                }
                if (bone.Joint)
                {
                    bone.Joint.connectedBody = null;
                    Destroy(bone.Joint);
                }
                if (bone.Body)
                {
                    bone.Body.isKinematic = true;
                    Destroy(bone.Body);
                }
            }
            bones.Clear();
            hips = null;
            carrier = null;
            bed = null;
            Ground = false;
            ignoredCharacters.Clear();
            // The local pose is restored only after the physics components are marked for removal,
            // then the Animator state is restored.
            if (transforms != null)
                for (int i = 0; i < transforms.Length; i++)
                    if (transforms[i])
                    {
                        transforms[i].localPosition = positions[i];
                        transforms[i].localRotation = rotations[i];
                    }
            if (animator) animator.enabled = animatorEnabled;
            transforms = null;
            positions = null;
            rotations = null;
        }
        private void OnDisable()
        {
            // Disabling the component always ends the ragdoll.
            Release();
        }
    }
}
