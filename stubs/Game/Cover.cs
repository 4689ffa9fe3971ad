// Stand-in for the game's Cover class (host): how enclosed a point is, by rays cast around it.
using UnityEngine;

public static class Cover
{
    static readonly int s_mask = LayerMask.GetMask("Default", "static_solid", "piece");
    static Vector3[] s_rays;
    const float Range = 30f;

    public static void GetCoverForPoint(Vector3 startPos, out float coverPercentage, out bool underRoof, float minDistance = 0.5f)
    {
        if (s_rays == null)
        {
            // Rays over the upper hemisphere: straight up plus rings at three heights.
            var rays = new System.Collections.Generic.List<Vector3> { Vector3.up };
            foreach (float pitch in new[] { 0f, 30f, 60f })
                for (int yaw = 0; yaw < 360; yaw += 45) rays.Add(Quaternion.Euler(-pitch, yaw, 0f) * Vector3.forward);
            s_rays = rays.ToArray();
        }
        int hits = 0;
        foreach (Vector3 dir in s_rays)
            if (Physics.Raycast(startPos + dir * minDistance, dir, Range, s_mask, QueryTriggerInteraction.Ignore)) hits++;
        coverPercentage = (float)hits / s_rays.Length;
        underRoof = Physics.Raycast(startPos + Vector3.up * minDistance, Vector3.up, Range, s_mask, QueryTriggerInteraction.Ignore);
    }
}
