// Stand-in for UnityEngine.GUIUtility (only the members the plugins use).
namespace UnityEngine
{
    public static partial class GUIUtility
    {
        // The pivot is in screen space; the current GUI matrix is turned about it by the angle (degrees).
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Matrix4x4 t = Matrix4x4.TRS(pivotPoint, Quaternion.Euler(0f, 0f, angle), Vector3.one)
                * Matrix4x4.TRS(-(Vector3)pivotPoint, Quaternion.identity, Vector3.one);
            GUI.matrix = t * GUI.matrix;
        }
    }
}
