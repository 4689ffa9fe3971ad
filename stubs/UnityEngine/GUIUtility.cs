// Stand-in for Unity's GUIUtility: rotating the GUI matrix about a pivot.
namespace UnityEngine
{
    public static class GUIUtility
    {
        // Rotates the GUI matrix by angle degrees about pivot (GUI coordinates), as Unity does.
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            var pivot = new Vector3(pivotPoint.x, pivotPoint.y, 0f);
            var back = new Vector3(-pivotPoint.x, -pivotPoint.y, 0f);
            GUI.matrix = Matrix4x4.TRS(pivot, Quaternion.Euler(0f, 0f, angle), Vector3.one) * Matrix4x4.TRS(back, Quaternion.identity, Vector3.one) * GUI.matrix;
        }
    }
}
