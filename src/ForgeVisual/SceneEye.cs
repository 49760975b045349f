using ForgeCore;
using UnityEngine;

namespace ForgeVisual;

internal static partial class Scene
{
    /// <summary>
    /// Reads the eye once a frame from the camera the player is looking through: where it is, where it looks, its
    /// view cone for culling and its field of view. The first read of a frame does the work; later ones return at
    /// once. A camera seen for the first time also sets the soft-depth switch for it.
    /// </summary>
    static void ReadEye()
    {
        var frame = Time.frameCount;
        if (frame == _eyeFrame) return;
        _eyeFrame = frame;

        var camera = Players.WorldCamera();
        if (camera == null)
        {
            // The last direction and cone are kept, so culling that still runs measures as before.
            _hasEye = false;
            _camera = null;
            return;
        }

        var transform = camera.transform;
        _camera = camera;
        _eye = transform.position;
        _forward = transform.forward;
        _hasEye = true;
        _tanHalfFov = Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
        _tanCone = CullMath.TanCone(_tanHalfFov, camera.aspect);
        if (camera.Pointer == _softCamera) return;
        _softCamera = camera.Pointer;
        SoftDepth(camera);
    }
}
