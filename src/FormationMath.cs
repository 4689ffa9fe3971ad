/*
 * Places followers in two columns behind the leader: index 1 at (-1.6,0,-2), 2 at (1.6,0,-2), 3 at
 * (-1.6,0,-4).
 */
using System;
using UnityEngine;

namespace ValheimSquad;

public static class FormationMath
{
    public static Vector3 Offset(int followerIndex)
    {
        int index = Math.Max(1, followerIndex);
        return new Vector3(index % 2 == 1 ? -1.6f : 1.6f, 0, -2f * ((index + 1) / 2));
    }
}
