// Stand-in for the game's Utils class (host): small vector, colour and hierarchy helpers.
using UnityEngine;

public static class Utils
{
    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float dx = v1.x - v0.x, dz = v1.z - v0.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    public static Vector3 ColorToVec3(Color color) => new Vector3(color.r, color.g, color.b);
    public static Color Vec3ToColor(Vector3 c) => new Color(c.x, c.y, c.z);

    public static Transform FindChild(Transform parent, string name)
    {
        foreach (Transform child in parent)
        {
            if (child.name == name) return child;
            var found = FindChild(child, name);
            if (found) return found;
        }
        return null;
    }

    public static Camera GetMainCamera() => Camera.main;
}
