using UnityEngine;

namespace ForgeUI;

/// <summary>
/// A camera's world-to-clip matrix, taken once a frame, so many world points can be put on the
/// viewport without asking the camera each time.
/// </summary>
internal readonly struct ClipTransform
{
    private readonly Matrix4x4 _m;

    internal ClipTransform(Matrix4x4 worldToClip) => _m = worldToClip;

    /// <summary>The camera's projection times its world-to-camera matrix.</summary>
    internal static ClipTransform Of(Camera camera) => new(camera.projectionMatrix * camera.worldToCameraMatrix);

    /// <summary>
    /// Where a world point falls on the viewport, 0 to 1 across and up. False for a point on or
    /// behind the camera's plane, where the projection flips.
    /// </summary>
    internal bool ToViewport(float x, float y, float z, out float vx, out float vy)
    {
        var m = _m;
        var cx = m.m00 * x + m.m01 * y + m.m02 * z + m.m03;
        var cy = m.m10 * x + m.m11 * y + m.m12 * z + m.m13;
        var w = m.m30 * x + m.m31 * y + m.m32 * z + m.m33;
        if (!(w > 1e-5f))
        {
            vx = vy = 0f;
            return false;
        }
        vx = 0.5f + 0.5f * cx / w;
        vy = 0.5f + 0.5f * cy / w;
        return float.IsFinite(vx) && float.IsFinite(vy);
    }
}
