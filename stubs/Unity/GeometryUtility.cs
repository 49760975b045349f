// Stand-in for Unity's GeometryUtility, written from ForgeCore's callers: a camera's frustum planes from its
// matrices, and whether a box lies on the inner side of every plane, computed for real.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public static class GeometryUtility
{
    /// <summary>Fills six planes facing into the camera's view: left, right, bottom, top, near and far.</summary>
    public static void CalculateFrustumPlanes(Camera camera, Il2CppStructArray<Plane> planes)
    {
        var m = camera.projectionMatrix * camera.worldToCameraMatrix;
        for (var i = 0; i < 6; i++)
        {
            // Each plane is the last row plus or minus one of the first three.
            var row = i / 2;
            var sign = i % 2 == 0 ? 1f : -1f;
            var normal = new Vector3(m[3, 0] + sign * m[row, 0], m[3, 1] + sign * m[row, 1], m[3, 2] + sign * m[row, 2]);
            var distance = m[3, 3] + sign * m[row, 3];
            var length = normal.magnitude;
            planes[i] = new Plane(normal / length, distance / length);
        }
    }

    /// <summary>False when the box lies wholly on the outer side of one of the planes.</summary>
    public static bool TestPlanesAABB(Il2CppArrayBase<Plane> planes, Bounds bounds)
    {
        var center = bounds.center;
        var extents = bounds.extents;
        foreach (var plane in planes)
        {
            var n = plane.normal;
            // The box's reach along the normal, from its centre.
            var reach = extents.x * Math.Abs(n.x) + extents.y * Math.Abs(n.y) + extents.z * Math.Abs(n.z);
            if (Vector3.Dot(n, center) + plane.distance + reach < 0f)
                return false;
        }
        return true;
    }
}
