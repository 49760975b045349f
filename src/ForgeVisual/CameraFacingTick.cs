using UnityEngine;
using ForgeCore;

namespace ForgeVisual;

public static partial class CameraFacing
{
    /// <summary>
    /// Turns every follower toward its camera, or the local player's when it named none, and drops the followers
    /// that were disposed or whose target is gone. A follower with no camera to turn toward keeps its rotation.
    /// </summary>
    internal static void TickAll()
    {
        for (var i = Followers.Count - 1; i >= 0; i--)
        {
            var follower = Followers[i];
            if (follower.Ended || NativeObjects.Gone(follower.Target))
            {
                Followers.RemoveAt(i);
                continue;
            }
            var camera = follower.Camera != null && !NativeObjects.Gone(follower.Camera) ? follower.Camera : LocalCamera();
            if (camera == null) continue;
            var turn = Turn(follower.Facing, follower.Target.position, camera.position, camera.rotation, follower.Offset);
            if (turn is { } rotation) follower.Target.rotation = rotation;
        }
    }
}
