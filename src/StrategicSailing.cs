/*
 * Lets one party-side actor, either the local player or a non-player character, take a ship's helm
 * under the helm's own attach point, use range and single-user rule, and steer the vessel with the
 * arrow keys. Begin checks the actor and helm, claims the helm's network object, writes the local
 * player's ID into its user slot, and then either attaches the player natively or pins the NPC to
 * the anchor with gravity off and hull collisions ignored. Release undoes that from the shared
 * static session state. Update starts or ends a session, FixedTick pins the NPC and feeds arrow
 * input to Ship.ApplyControlls, LateTick pins again, and Draw shows key hints and a hull meter.
 * The Harmony patches route helm interaction through Begin, count the squad pilot as a ship
 * occupant, report the helm as in use, and let the native ship HUD see the steered vessel.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace ValheimSquad
{
    // One explicitly chosen vessel crewman may labor at the helm while still sharing party
    // affiliation. No party flag, cross input, discovery, combat, or companion membership is
    // changed; only native sail control follows native range and attachment rules.
    public static class StrategicSailing
    {
        /// <summary>
        /// WearNTear's m_health, read by Draw as the hull maximum shown beside the current value.
        /// </summary>
        private static readonly System.Reflection.FieldInfo HullMaximum =
            AccessTools.Field(typeof(WearNTear), "m_health");
        /// <summary>
        /// Maps each hull collider to whether it already ignored the NPC pilot's collider before
        /// Begin, so Release can restore that exact setting instead of turning every collision back
        /// on.
        /// </summary>
        private static readonly Dictionary<Collider, bool> collisions =
            new Dictionary<Collider, bool>();
        /// <summary>
        /// Private ShipControlls fields read by reflection: the steered ship, its network view, the
        /// attach transform, the detach offset, the attach animation name and the maximum use
        /// range.
        /// </summary>
        private static readonly System.Reflection.FieldInfo ControlShip =
            AccessTools.Field(typeof(ShipControlls), "m_ship");
        private static readonly System.Reflection.FieldInfo ControlView =
            AccessTools.Field(typeof(ShipControlls), "m_nview");
        private static readonly System.Reflection.FieldInfo Attach =
            AccessTools.Field(typeof(ShipControlls), "m_attachPoint");
        private static readonly System.Reflection.FieldInfo Detach =
            AccessTools.Field(typeof(ShipControlls), "m_detachOffset");
        private static readonly System.Reflection.FieldInfo Animation =
            AccessTools.Field(typeof(ShipControlls), "m_attachAnimation");
        private static readonly System.Reflection.FieldInfo Range =
            AccessTools.Field(typeof(ShipControlls), "m_maxUseRange");
        /// <summary>
        /// ZDO key for the helm's user slot, read once from the static ZDOVars.s_user; Begin writes
        /// the local player ID into it and Release writes 0.
        /// </summary>
        private static readonly int User =
            (int)AccessTools.Field(typeof(ZDOVars), "s_user").GetValue(null);

        /// <summary>
        /// Session state, meaningful only while Active is true; Release clears every field except
        /// animation, detach and gravity.
        /// </summary>
        private static ShipControlls helm;
        private static Transform anchor;
        /// <summary>
        /// Detach offset in the anchor's local space, used to place an NPC pilot when it is
        /// released.
        /// </summary>
        private static Vector3 detach;
        private static WearNTear hull;
        private static GUIStyle hullText;
        private static string animation;
        /// <summary>
        /// The NPC rigidbody's useGravity value before Begin turned gravity off; Release writes it
        /// back.
        /// </summary>
        private static bool gravity;
        /// <summary>
        /// The NPC pilot's own collider, the partner in every entry of collisions.
        /// </summary>
        private static Collider pilotCollider;

        public static Humanoid Pilot { get; private set; }
        public static Ship Vessel { get; private set; }

        public static bool Active
        {
            // Each operand uses Unity's destroyed-object check, so a despawned pilot, ship, helm
            // or anchor makes Active false. Update then sees the leftover fields and calls
            // Release.
            get
            {
                return Pilot && Vessel && helm && anchor;
            }
        }

        public static bool IsPilot(Character c)
        {
            // ReferenceEquals compares object identity, so only the exact pilot instance matches.
            return c && Active && ReferenceEquals(c, Pilot);
        }

        public static bool Controls(Ship ship)
        {
            return Active && ReferenceEquals(Vessel, ship);
        }

        public static bool Controls(ShipControlls controls)
        {
            return Active && ReferenceEquals(helm, controls);
        }

        // The helm's attach point, or the helm itself when it has none.
        public static Vector3 HelmPoint(ShipControlls controls)
        {
            // The extra `&& t` rejects an attach transform that has been destroyed but is still
            // referenced.
            return Attach.GetValue(controls) is Transform t && t
                ? t.position
                : controls.transform.position;
        }

        // Native distance against the helm's own native use range.
        public static bool InRange(Humanoid actor, ShipControlls controls)
        {
            // The comparison is strict: with a use range of 2 and a distance of exactly 2.0, the
            // actor is out of range.
            return Vector3.Distance(actor.transform.position, HelmPoint(controls)) <
                (float)Range.GetValue(controls);
        }

        /// <summary>
        /// Returns true only when the actor is at the helm afterward. Checks that fail before
        /// Release leave any earlier session untouched. A failed ownership claim comes after
        /// Release, so by then the previous session has already ended.
        /// </summary>
        public static bool Begin(Humanoid actor, ShipControlls controls)
        {
            if (!actor || !controls)
            {
                return false;
            }

            // Rejects actors that are not on the player side, are dead, incapacitated, held in
            // custody, or riding as a passenger.
            if (!HumanFactions.PlayerSide(actor) || actor.IsDead() ||
                BodyHealth.Incapacitated(actor) || PrisonerCustody.Held(actor) ||
                BodyHealth.Of(actor)?.Passenger)
            {
                return false;
            }

            Ship ship = ControlShip.GetValue(controls) as Ship;
            Transform attachment = Attach.GetValue(controls) as Transform;
            var view = ControlView.GetValue(controls) as ZNetView;
            if (!ship || !attachment || view == null || !view.IsValid() || !controls.IsValid() ||
                !Player.m_localPlayer)
            {
                return false;
            }

            // Aboard means standing on this ship, or, for a player, being attached to a point
            // somewhere under the ship's transform.
            bool aboard = actor.GetStandingOnShip() == ship ||
                (actor is Player host && host.GetAttachPoint() &&
                 host.GetAttachPoint().IsChildOf(ship.transform));
            if (!aboard || !InRange(actor, controls) || actor.IsEncumbered())
            {
                // The same notice covers all three failures: not aboard, out of range, or
                // encumbered.
                Plugin.Instance?.WorldNotice("Suba a bordo e aproxime-se do leme sem excesso de peso.", actor);
                return false;
            }

            // A helm held by another user blocks the request. The current squad helm, or a helm
            // already recorded under the local player's ID, does not.
            if (controls.HaveValidUser() && !Controls(controls) &&
                controls.GetUser() != Player.m_localPlayer.GetPlayerID())
            {
                return false; // Native ownership rule: the vessel has one board user.
            }

            // Ends any earlier session, possibly on another ship, and stops a native helm session,
            // so the attachment below does not stack on an existing one.
            Release();
            if (actor is Player human && human.GetDoodadController() is ShipControlls)
            {
                human.StopDoodadControl();
            }

            Plugin.Instance?.HaltForCarry(actor);
            // ZDO writes need ownership, so a claim that does not leave this client as owner
            // aborts here.
            view.ClaimOwnership();
            if (!view.IsOwner())
            {
                return false;
            }

            Pilot = actor;
            Vessel = ship;
            hull = ship.GetComponent<WearNTear>();
            helm = controls;
            anchor = attachment;
            detach = (Vector3)Detach.GetValue(controls);
            animation = (string)Animation.GetValue(controls);
            // The local player's ID is stored even when the pilot is an NPC, so native checks of
            // the user slot see this helm as taken by this client.
            view.GetZDO().Set(User, Player.m_localPlayer.GetPlayerID());

            if (actor is Player player)
            {
                // Only the local player sends native input/control RPCs. Remote helmsmen come
                // from normal player state, and every actor is simulated by its ZDO owner.
                player.AttachStart(anchor, null, false, false, true, animation, detach);
            }
            else
            {
                // Gravity is turned off so the body does not fall away from the anchor between
                // HoldNpc pins.
                Rigidbody body = actor.GetComponent<Rigidbody>();
                if (body)
                {
                    gravity = body.useGravity;
                    body.useGravity = false;
                }
                pilotCollider = actor.GetComponent<Collider>();
                if (pilotCollider)
                {
                    // Covers every collider in the ship hierarchy. The pilot's own collider is
                    // skipped in case the pilot is parented under the ship. Each prior ignore flag
                    // is recorded before it is overridden.
                    foreach (Collider hullCollider in ship.GetComponentsInChildren<Collider>())
                    {
                        if (hullCollider && hullCollider != pilotCollider)
                        {
                            collisions[hullCollider] =
                                Physics.GetIgnoreCollision(pilotCollider, hullCollider);
                            Physics.IgnoreCollision(pilotCollider, hullCollider, true);
                        }
                    }
                }
                // Snaps the NPC to the anchor at once instead of waiting for the next tick.
                HoldNpc();
            }
            return true;
        }

        /// <summary>
        /// Pins a non-player pilot: clears its move and run intent, snaps transform and rigidbody
        /// to the anchor's pose, zeroes velocities on dynamic bodies, and keeps the attach
        /// animation flag set. Players return early because native attachment already holds them.
        /// </summary>
        private static void HoldNpc()
        {
            if (!Active || Pilot is Player)
            {
                return;
            }
            Pilot.SetMoveDir(Vector3.zero);
            Pilot.SetRun(false);
            Pilot.transform.SetPositionAndRotation(anchor.position, anchor.rotation);
            Rigidbody body = Pilot.GetComponent<Rigidbody>();
            if (body)
            {
                body.position = anchor.position;
                body.rotation = anchor.rotation;
                if (!body.isKinematic)
                {
                    body.linearVelocity = Vector3.zero;
                    body.angularVelocity = Vector3.zero;
                }
            }
            if (!string.IsNullOrEmpty(animation))
            {
                Pilot.GetComponent<ZSyncAnimation>()?.SetBool(animation, true);
            }
        }

        // A real order preempts steering without reading it as a request to step overboard.
        public static void ReleaseForOrder(Character actor)
        {
            // The pilot ends its session directly. Otherwise, in Strategic mode, a player on a
            // native helm is detached.
            if (IsPilot(actor))
            {
                Release();
            }
            else if (Plugin.Strategic && actor is Player player &&
                     player.GetDoodadController() is ShipControlls)
            {
                player.StopDoodadControl();
            }
        }

        // End native helm access and intentionally move the sailor back into the boat.
        public static void Release()
        {
            // The session is copied into locals and cleared first, so Active is already false for
            // every step below and for anything those steps call back into. With no session, every
            // later step is guarded and nothing happens.
            Humanoid actor = Pilot;
            ShipControlls controls = helm;
            Transform point = anchor;
            Pilot = null;
            Vessel = null;
            hull = null;
            helm = null;
            anchor = null;

            // Only the ZDO owner may clear the user slot; a non-owner leaves it as it is.
            if (controls && ControlView.GetValue(controls) is ZNetView controlled &&
                controlled != null && controlled.IsValid() && controlled.IsOwner())
            {
                controlled.GetZDO().Set(User, 0L);
            }

            // Restores each recorded ignore flag while both colliders still exist. The map is
            // cleared either way.
            foreach (KeyValuePair<Collider, bool> pair in collisions)
            {
                if (pilotCollider && pair.Key)
                {
                    Physics.IgnoreCollision(pilotCollider, pair.Key, pair.Value);
                }
            }
            collisions.Clear();
            pilotCollider = null;

            if (!actor)
            {
                return;
            }
            // Native AttachStop applies the detach offset and ends the animation for players, so
            // the NPC steps below are skipped.
            if (actor is Player local)
            {
                local.AttachStop();
                return;
            }

            if (!string.IsNullOrEmpty(animation))
            {
                actor.GetComponent<ZSyncAnimation>()?.SetBool(animation, false);
            }
            if (point)
            {
                // TransformPoint follows the anchor's rotation. A detach of (0, 0.5, -1) lands
                // half a unit above and one unit behind the anchor along its own axes.
                actor.transform.position = point.TransformPoint(detach);
            }
            Rigidbody body = actor.GetComponent<Rigidbody>();
            if (body)
            {
                body.useGravity = gravity;
                body.position = actor.transform.position;
                if (!body.isKinematic)
                {
                    body.linearVelocity = Vector3.zero;
                    body.angularVelocity = Vector3.zero;
                }
            }
            // When this client owns the actor, the new position is written into its ZDO so network
            // state matches the move at once.
            if (actor.GetComponent<ZNetView>() is ZNetView actorView &&
                actorView && actorView.IsValid() && actorView.IsOwner())
            {
                actorView.GetZDO().SetPosition(actor.transform.position);
            }
        }

        public static void Update()
        {
            // Leaving Strategic mode or losing readiness ends any session, including a partial
            // one.
            if (!Plugin.Ready || !Plugin.Strategic)
            {
                if (Pilot || helm)
                {
                    Release();
                }
                return;
            }

            if (!Active)
            {
                // A partial session, where one object has been destroyed, is released before
                // anything else.
                if (Pilot || helm)
                {
                    Release();
                }
                Player local = Player.m_localPlayer;
                // A local player who reached a native helm by another path is routed through
                // Begin. If Begin refuses, native control is stopped.
                if (local && !local.IsDead() &&
                    local.GetDoodadController() is ShipControlls native &&
                    !Begin(local, native))
                {
                    local.StopDoodadControl(); // A non-crew cabin seat remains an ordinary seat.
                }
                return;
            }

            // Ends the session once the pilot can no longer steer or the helm has become invalid.
            if (Pilot.IsDead() || BodyHealth.Incapacitated(Pilot) ||
                PrisonerCustody.Held(Pilot) || !helm.IsValid())
            {
                Release();
            }
        }

        public static void FixedTick()
        {
            if (!Active || !Plugin.Ready || !Plugin.Strategic)
            {
                return;
            }
            HoldNpc();

            // Each axis is a key difference in the range -1 to 1: x is right minus left and z is
            // up minus down. Holding Up and Left gives (-1, 0, 1). When the window is unfocused or
            // input is blocked, the zero vector is still applied.
            Vector3 input = Vector3.zero;
            if (Application.isFocused && !Plugin.Blocked && !Plugin.MovementBlocked)
            {
                input = new Vector3(
                    (Input.GetKey(KeyCode.RightArrow) ? 1 : 0) -
                    (Input.GetKey(KeyCode.LeftArrow) ? 1 : 0),
                    0f,
                    (Input.GetKey(KeyCode.UpArrow) ? 1 : 0) -
                    (Input.GetKey(KeyCode.DownArrow) ? 1 : 0));
            }
            Vessel.ApplyControlls(input);
        }

        public static void LateTick()
        {
            // Pins a non-player pilot again; this does nothing without a session or when the pilot
            // is a player.
            HoldNpc();
        }

        public static void Draw()
        {
            if (!Active)
            {
                return;
            }
            // Players show their player name; NPCs show their localized m_name.
            string who = Pilot is Player owner
                ? owner.GetPlayerName()
                : Localization.instance.Localize(Pilot.m_name);
            // A 430-wide box centered near the top of the screen: 52 high when there is a hull
            // meter, 28 without one.
            var box = new Rect(Screen.width / 2 - 215, 44, 430, hull ? 52 : 28);
            GUI.Box(box, "");
            GUI.Label(new Rect(box.x + 8, box.y + 4, box.width - 16, 22),
                ModText.Get("↑ ↓ Propulsão  ·  ← → Leme  ·  ") + who);
            if (!hull)
            {
                return;
            }
            // The label shows the maximum times the clamped fraction, rounded up. With m_health
            // 1000 and a fraction of 0.4213, it reads "422 / 1000". The bar turns red below 0.3.
            float maximum = (float)HullMaximum.GetValue(hull);
            float portion = Mathf.Clamp01(hull.GetHealthPercentage());
            var meter = new Rect(box.x + 8, box.y + 29, box.width - 16, 17);
            // GUI.color is saved and restored so later IMGUI drawing is not tinted by the bar
            // colours.
            Color old = GUI.color;
            GUI.color = new Color(0.07f, 0.08f, 0.08f);
            GUI.DrawTexture(meter, Texture2D.whiteTexture);
            GUI.color = portion < 0.3f
                ? new Color(0.65f, 0.18f, 0.13f)
                : new Color(0.22f, 0.43f, 0.38f);
            GUI.DrawTexture(new Rect(meter.x, meter.y, meter.width * portion, meter.height),
                Texture2D.whiteTexture);
            GUI.color = Color.white;
            // The label style is built on the first Draw, where GUI.skin can be read, and reused
            // after that.
            if (hullText == null)
            {
                hullText = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 12,
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleCenter,
                    padding = new RectOffset(0, 0, 0, 0)
                };
                hullText.normal.textColor = Color.white;
            }
            GUI.Label(meter, ModText.Get("Vida do barco  ") +
                Mathf.CeilToInt(maximum * portion) + " / " + Mathf.CeilToInt(maximum), hullText);
            GUI.color = old;
        }
    }

    /// <summary>
    /// For player-side actors in Strategic mode, native helm interaction is replaced. When the
    /// second argument is true the result is false; otherwise the result is Begin's. Other actors
    /// and modes use native Interact.
    /// </summary>
    [HarmonyPatch(typeof(ShipControlls), nameof(ShipControlls.Interact))]
    internal static class SquadHelmInteraction
    {
        private static bool Prefix(ShipControlls __instance, Humanoid __0, bool __1, ref bool __result)
        {
            if (!Plugin.Ready || !Plugin.Strategic || !HumanFactions.PlayerSide(__0))
            {
                return true;
            }
            __result = !__1 && StrategicSailing.Begin(__0, __instance);
            return false; // Preserve ShipControlls' hover text while granting verified access.
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    internal static class SeparateHelmFromCameraInput
    {
        /// <summary>
        /// While the local player is the squad pilot, native SetControls is skipped, so the
        /// character receives no input from it; steering comes from FixedTick.
        /// </summary>
        private static bool Prefix(Player __instance)
        {
            return !StrategicSailing.IsPilot(__instance); // Camera zoom remains separate from helm.
        }
    }

    [HarmonyPatch(typeof(ShipControlls), nameof(ShipControlls.HaveValidUser))]
    internal static class SquadHelmUser
    {
        /// <summary>
        /// Reports the squad helm as in use, which makes other users see it as taken. Begin's own
        /// user check excludes this helm through Controls.
        /// </summary>
        private static bool Prefix(ShipControlls __instance, ref bool __result)
        {
            if (!StrategicSailing.Controls(__instance))
            {
                return true;
            }
            __result = true;
            return false;
        }
    }

    /// <summary>
    /// Both target methods read List&lt;Player&gt;.Count for the ship's occupants, and every such
    /// read is rerouted through Count for this ship.
    /// </summary>
    [HarmonyPatch]
    internal static class SquadBoatOccupancy
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Ship), nameof(Ship.HaveControllingPlayer));
            yield return AccessTools.Method(typeof(Ship), nameof(Ship.CustomFixedUpdate));
        }

        public static int Count(List<Player> players, Ship ship)
        {
            // A non-empty player list counts as is. An empty list counts as 1 only while a squad
            // session steers this ship. For example, an NPC at the helm with no players aboard
            // counts as 1, and two players count as 2.
            return players.Count > 0 ? players.Count : StrategicSailing.Controls(ship) ? 1 : 0;
        }

        // The vessel already receives exactly one control axis. Keep every other native
        // occupancy rule intact, including physics, anchor, mast, sync rate, and
        // existing helm ownership when no squad sailor is involved.
        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions)
        {
            // The original get_Count call is reused as ldarg.0 so any labels on it survive. That
            // pushes the Ship instance beside the list already on the stack, and the added call
            // consumes both through Count(list, ship).
            MethodInfo original = AccessTools.PropertyGetter(typeof(List<Player>),
                nameof(List<Player>.Count));
            MethodInfo count = AccessTools.Method(typeof(SquadBoatOccupancy), nameof(Count));
            foreach (CodeInstruction instruction in instructions)
            {
                if (!instruction.Calls(original))
                {
                    yield return instruction;
                    continue;
                }
                instruction.opcode = OpCodes.Ldarg_0;
                instruction.operand = null;
                yield return instruction;
                yield return new CodeInstruction(OpCodes.Call, count);
            }
        }
    }

    [HarmonyPatch(typeof(Hud), nameof(Hud.UpdateShipHud))]
    internal static class SquadNativeShipHud
    {
        /// <summary>
        /// Counts UpdateShipHud calls in progress that began during a squad session; it is per
        /// thread.
        /// </summary>
        [ThreadStatic] public static int Depth;

        private static void Prefix(out bool __state)
        {
            __state = StrategicSailing.Active && Plugin.Strategic;
            if (__state)
            {
                Depth++;
            }
        }

        /// <summary>
        /// The Finalizer runs even when UpdateShipHud throws, so Depth always drops back. Returning
        /// __exception passes it on unchanged.
        /// </summary>
        private static Exception Finalizer(bool __state, Exception __exception)
        {
            if (__state)
            {
                Depth--;
            }
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.GetControlledShip))]
    internal static class ShowSquadShipInNativeHud
    {
        /// <summary>
        /// Inside a counted UpdateShipHud call, GetControlledShip returns the squad vessel so the
        /// native ship HUD draws for it. Elsewhere native behaviour runs.
        /// </summary>
        private static bool Prefix(ref Ship __result)
        {
            if (SquadNativeShipHud.Depth <= 0)
            {
                return true;
            }
            __result = StrategicSailing.Vessel;
            return false;
        }
    }
}
