/*
 * Moves the item drops that a flagged demolition spawns to a chosen point. Request flags a piece
 * with its point, and a Harmony prefix on Piece.DropResources opens a Capture for a flagged piece.
 * A postfix on ItemDrop.Awake adds each drop woken while that capture is current, and the
 * finalizer places them and unflags the piece. Captures chain through Previous as a stack, so a
 * nested DropResources call hands control back to the outer one when it ends.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimSquad
{
    // Retarget only the drops created by a requested demolition to its requested point.
    public static class DemolitionDrops
    {
        public sealed class Capture
        {
            public Piece Source;
            public Vector3 Point;
            public Capture Previous;
            public readonly List<ItemDrop> Items = new List<ItemDrop>();
        }

        /// <summary>
        /// A flag lasts until its piece's DropResources finishes, and Request prunes entries whose
        /// piece has been destroyed.
        /// </summary>
        static readonly Dictionary<Piece, Vector3> pending = new Dictionary<Piece, Vector3>();
        /// <summary>
        /// Scratch list that lets pruning avoid modifying pending while enumerating it.
        /// </summary>
        static readonly List<Piece> expired = new List<Piece>();
        static Capture current;

        public static void Clear()
        {
            pending.Clear();
            expired.Clear();
            current = null;
        }

        public static void Request(Piece piece, Vector3 point)
        {
            expired.Clear();
            foreach (var entry in pending)
                if (!entry.Key) expired.Add(entry.Key);
            foreach (var stale in expired) pending.Remove(stale);
            expired.Clear();
            pending[piece] = point;
        }

        public static Capture Begin(Piece piece)
        {
            Vector3 point;
            if (!pending.TryGetValue(piece, out point)) return null;
            // Pushes onto the stack, and Finish pops back to Previous.
            current = new Capture { Source = piece, Point = point, Previous = current };
            return current;
        }

        public static void Created(ItemDrop item)
        {
            // Takes any ItemDrop woken during the capture, whatever spawned it.
            if (current != null && item) current.Items.Add(item);
        }

        public static void Finish(Capture capture)
        {
            if (capture == null) return;
            current = capture.Previous;
            // Flags are one-shot, so a later DropResources on the same piece uses default
            // placement unless Request is called again.
            pending.Remove(capture.Source);
            foreach (var item in capture.Items)
            {
                if (!item) continue;
                var netView = item.GetComponent<ZNetView>();
                // Only the owning peer moves an item, so the ZDO position write below comes from
                // its owner.
                if (netView && netView.IsValid() && netView.IsOwner())
                {
                    // Spreads items within 0.2 m horizontally around the point so they do not all
                    // land on one spot.
                    var nudge = Random.insideUnitCircle * 0.2f;
                    var center = capture.Point + new Vector3(nudge.x, 0f, nudge.y);
                    item.transform.position = center;
                    var body = item.GetComponent<Rigidbody>();
                    if (body)
                    {
                        body.position = center;
                        // Velocities are reset only on bodies that are not kinematic.
                        if (!body.isKinematic)
                        {
                            body.linearVelocity = Vector3.zero;
                            body.angularVelocity = Vector3.zero;
                        }
                    }
                    netView.GetZDO().SetPosition(center);
                }
            }
            capture.Items.Clear();
        }
    }

    [HarmonyPatch(typeof(Piece), nameof(Piece.DropResources))]
    static class CaptureDemolitionRefund
    {
        static void Prefix(Piece __instance, out DemolitionDrops.Capture __state) { __state = DemolitionDrops.Begin(__instance); }
        /// <summary>
        /// A finalizer runs even when DropResources throws, so the stack is still popped and the
        /// flag cleared, and returning the exception unchanged lets it propagate.
        /// </summary>
        static System.Exception Finalizer(System.Exception __exception, DemolitionDrops.Capture __state)
        {
            DemolitionDrops.Finish(__state);
            return __exception;
        }
    }

    [HarmonyPatch(typeof(ItemDrop), "Awake")]
    static class CaptureDemolitionItem
    {
        static void Postfix(ItemDrop __instance) { DemolitionDrops.Created(__instance); }
    }
}
