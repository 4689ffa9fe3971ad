/*
 * Finds what the mouse cursor points at in the world and caches the result for the rest of the
 * frame. The nearest qualifying hit within 300 units wins, after trigger and visibility filters.
 */
using UnityEngine;

namespace ValheimSquad;

public static class WorldPointer
{
    private static readonly RaycastHit[] buffer = new RaycastHit[128];
    private static int frame = -1;
    private static int canopyRevision = -1;
    private static Ray previous;
    private static bool roof;
    private static bool found;
    private static RaycastHit nearest;

    public static bool TryHit(Camera camera, out RaycastHit hit)
    {
        hit = default;
        if (!camera)
            return false;
        Ray ray = camera.ScreenPointToRay(Input.mousePosition);
        // The cached answer is reused only for the same frame, canopy revision, roof setting and
        // ray. When there was a hit, the cached collider must also still exist.
        if (frame == Time.frameCount && canopyRevision == CanopyVisibility.Revision && roof == RoofVisibility.Enabled && previous.origin == ray.origin && previous.direction == ray.direction)
        {
            if (!found || nearest.collider)
            {
                hit = nearest;
                return found;
            }
        }
        frame = Time.frameCount;
        canopyRevision = CanopyVisibility.Revision;
        previous = ray;
        roof = RoofVisibility.Enabled;
        found = false;
        int mask = ~LayerMask.GetMask("water", "UI");
        int count = Physics.RaycastNonAlloc(ray, buffer, 300f, mask, QueryTriggerInteraction.Collide);
        RaycastHit[] scan = buffer;
        // A full buffer may have dropped hits, so the cast is repeated with RaycastAll to get all
        // of them.
        if (count == buffer.Length)
        {
            scan = Physics.RaycastAll(ray, 300f, mask, QueryTriggerInteraction.Collide);
            count = scan.Length;
        }
        // Hits are not sorted by distance, so the loop keeps the smallest.
        float best = float.MaxValue;
        for (int i = 0; i < count; i++)
        {
            RaycastHit candidate = scan[i];
            if (!candidate.collider)
                continue;
            // Triggers count only for tombstones, bed occupants, teleports and wild beehives.
            // Other trigger volumes are skipped.
            if (candidate.collider.isTrigger && !candidate.collider.GetComponentInParent<TombStone>() &&
                !candidate.collider.GetComponent<BedOccupantHit>() && !candidate.collider.GetComponentInParent<Teleport>() &&
                !candidate.collider.GetComponent<TeleportWorldTrigger>() && !WildBeehive.Find(candidate.collider))
                continue;
            // The filters take the hit by ref and may adjust it, so the distance is compared only
            // after filtering.
            if (StrategyVisuals.Obscured(candidate.collider) || !DungeonCutaway.FilterHit(ray, ref candidate) || !CanopyVisibility.FilterHit(ray, ref candidate) || candidate.distance >= best)
                continue;
            found = true;
            best = candidate.distance;
            nearest = candidate;
        }
        hit = nearest;
        return found;
    }
}
