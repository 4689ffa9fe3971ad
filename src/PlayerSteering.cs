using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimSquad
{
    // Hooks a player body to the squad navigation and feeds movement through the
    // character's own move, look, walk and run inputs.
    public static class PlayerSteering
    {
        /// <summary>
        /// Private look pitch on Player, reached by reflection. AccessTools.Field returns null if
        /// the field is absent, and SetValue on a null FieldInfo would throw.
        /// </summary>
        private static readonly FieldInfo Pitch = AccessTools.Field(typeof(Player), "m_lookPitch");

        public static void Attach(Player player, Navigation nav)
        {
            // Drop a brain left over from an earlier attachment.
            var brain = player.GetComponent<HumanBrain>();
            if (brain) UnityEngine.Object.Destroy(brain);
            // Native, swim and path-reset hooks are cleared, so this body is driven only through
            // the delegates assigned below.
            nav.NativeStep = null;
            nav.ResetNativePath = null;
            nav.SwimStep = null;
            nav.HorizontalWaypoints = true;
            nav.RequireFullPath = false;
            var sprint = new SprintGate();
            // Sprinting needs both the stamina gate and the squad pace to agree.
            nav.CanSprint = () => sprint.Allows(player.GetStamina(), player.GetMaxStamina())
                && SquadPace.Allows(player);
            nav.ApplyMovement = (direction, walk, run) =>
            {
                var heading = SteeringMath.HorizontalUnit(direction);
                RepairUpright(player);
                // A near-zero heading gives no usable look direction, so the look is kept. The
                // zero vector still reaches SetMoveDir and stops the body.
                if (heading.sqrMagnitude > 0.0001f)
                {
                    // Level the look pitch so the heading stays horizontal.
                    Pitch.SetValue(player, 0f);
                    player.SetLookDir(heading);
                }
                player.SetWalk(walk);
                player.SetMoveDir(heading);
                player.SetRun(run);
            };
            nav.CanSwimStep = (from, to) => SwimmingRecovery.ClearStep(player, from, to);
            nav.ReportFailure = message => Plugin.Instance?.NavigationWarning(player, message);
        }

        // Levels a body that was left tilted, keeping only its yaw.
        public static void RepairUpright(Player player)
        {
            if (!player || player.IsDead() || player.IsSwimming() || player.InDodge() || player.IsAttached() || player.InCutscene())
            {
                return;
            }
            // A dot above 0.7 keeps the up axis within about 45 degrees of vertical (cos 45° ≈
            // 0.707). Such a tilt is left alone.
            if (Vector3.Dot(player.transform.up, Vector3.up) > 0.7f)
            {
                return;
            }
            // Only yaw survives. For example, Euler angles (30, 90, 10) become (0, 90, 0).
            var rotation = Quaternion.Euler(0f, player.transform.eulerAngles.y, 0f);
            player.transform.rotation = rotation;
            Pitch.SetValue(player, 0f);
            player.SetLookDir(rotation * Vector3.forward);
            // The rigidbody gets the same rotation and loses its spin, so physics does not carry
            // the old tilt into the next step.
            var body = player.GetComponent<Rigidbody>();
            if (body)
            {
                body.rotation = rotation;
                body.angularVelocity = Vector3.zero;
            }
        }
    }
}
