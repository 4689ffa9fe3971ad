/*
 * Keeps non-player networked characters pinned in place while terrain around them is still
 * loading. A Character Awake postfix attaches RegionLoadingGuard, which at once pins the rigidbody
 * at its ZDO position, with position and rotation frozen and gravity off. It re-pins every physics
 * and late update, and every 0.2 s asks RegionLoadPolicy whether to let go. A ZoneSystem postfix
 * reports streamed zones as not ready until their terrain is.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimSquad;

public sealed class RegionLoadingGuard : MonoBehaviour
{
    private Character actor;
    private Rigidbody body;
    private ZNetView view;
    private Vector3 anchor;
    /// <summary>
    /// Rigidbody settings saved by Hold and restored by Release.
    /// </summary>
    private RigidbodyConstraints constraints;
    private bool gravity;
    /// <summary>
    /// Frame of creation or last relocation, passed to RegionLoadPolicy.Release.
    /// </summary>
    private int createdFrame;
    private float nextCheck;
    public bool Held { get; private set; }

    public static bool Holding(Character actor) =>
        actor && actor.GetComponent<RegionLoadingGuard>()?.Held == true;

    private void Awake()
    {
        actor = GetComponent<Character>();
        body = GetComponent<Rigidbody>();
        view = GetComponent<ZNetView>();
        createdFrame = Time.frameCount;
        Hold(view && view.IsValid() ? view.GetZDO().GetPosition() : transform.position);
    }

    private void Hold(Vector3 point)
    {
        // A second Hold while held does nothing, so the first saved settings, not the frozen ones,
        // are what Release restores.
        if (Held || !body) return;

        anchor = point;
        constraints = body.constraints;
        gravity = body.useGravity;
        Held = true;

        body.constraints = RigidbodyConstraints.FreezePosition | RigidbodyConstraints.FreezeRotation;
        body.useGravity = false;
        Stabilize();
    }

    private void Stabilize()
    {
        if (!Held || !body) return;

        transform.position = anchor;
        body.position = anchor;

        // Velocities are written only on non-kinematic bodies.
        if (!body.isKinematic)
        {
            body.linearVelocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;
        }
    }

    private void Release()
    {
        if (!Held) return;
        Held = false;

        if (body)
        {
            body.constraints = constraints;
            body.useGravity = gravity;

            if (!body.isKinematic)
            {
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
            }
        }
    }

    /// <summary>
    /// Re-anchors at a new point and restarts the frame count and check timer, so release is judged
    /// again from scratch.
    /// </summary>
    public void Relocate(Vector3 point)
    {
        Release();
        createdFrame = Time.frameCount;
        nextCheck = 0f;
        Hold(point);
    }

    private void FixedUpdate()
    {
        if (!actor || !body) return;

        // Disabled streaming, death, or being carried, bedded or on ground physics hands control
        // back immediately.
        if (!SquadStreaming.Enabled || actor.IsDead())
        {
            Release();
            return;
        }

        BodyHealth health = BodyHealth.Of(actor);
        if (health && (health.Carrier || health.RestBed || health.GroundPhysics))
        {
            Release();
            return;
        }

        if (Held) Stabilize();
        // Unscaled time keeps the checks running while game time is paused or scaled.
        if (Time.unscaledTime < nextCheck) return;
        nextCheck = Time.unscaledTime + .2f;

        if (!Held)
        {
            // A free character whose terrain becomes unready is held again where it stands.
            if (!RegionReadiness.Terrain(transform.position)) Hold(transform.position);
            return;
        }

        bool ready = RegionReadiness.Terrain(anchor);
        if (ready && GetComponent<SquadAgent>()?.Recruited == true &&
            ZoneSystem.instance.GetGroundHeight(anchor, out float ground) &&
            RegionLoadPolicy.RecoverBelow(anchor.y, ground))
        {
            // An interrupted terrain compile can persist a recruit under
            // the restored piece. Move the authoritative ZDO once its own
            // region is ready, then remain held for the final readiness
            // and collider-coverage checks.
            anchor.y = ground + .25f;
            Stabilize();
        }

        if (!RegionLoadPolicy.Release(ready, RegionReadiness.Area(anchor), createdFrame, Time.frameCount)) return;

        // Only the owner writes the possibly raised anchor back to the ZDO before releasing.
        if (view && view.IsValid() && view.IsOwner()) view.GetZDO().SetPosition(anchor);
        Release();
    }

    private void LateUpdate() => Stabilize();
    private void OnDisable() => Release();
}

[HarmonyPatch(typeof(Character), "Awake")]
internal static class HoldCharactersDuringRegionLoad
{
    private static void Postfix(Character __instance)
    {
        // Players are never held; the guard is added once, and only to characters with a valid
        // network view.
        if (!SquadStreaming.Enabled || __instance is Player ||
            __instance.GetComponent<RegionLoadingGuard>()) return;

        ZNetView view = __instance.GetComponent<ZNetView>();
        if (view && view.IsValid()) __instance.gameObject.AddComponent<RegionLoadingGuard>();
    }
}

[HarmonyPatch(typeof(ZoneSystem), "IsZoneReadyForType")]
internal static class TerrainBeforeRemoteObjects
{
    private static void Postfix(Vector2s __0, ref bool __result)
    {
        if (!__result || !SquadStreaming.Enabled) return;
        Vector3 point = ZoneSystem.GetZonePos(__0);
        // Only zones inside the streamed area are affected, and only ever from ready to not ready.
        if (SquadStreaming.Contains(point) && !RegionReadiness.Terrain(point)) __result = false;
    }
}
