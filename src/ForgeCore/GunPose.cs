using UnityEngine;

namespace ForgeCore
{
    /// <summary>
    /// The one-handed raised hold: where the muzzle sits relative to the camera, and conversions
    /// between world space and the yaw-only frame of the player's facing.
    /// </summary>
    public static class GunPose
    {
        /// <summary>Offset of the raised muzzle along the camera's right, up and forward.</summary>
        public static readonly Vector3 RaisedMuzzleOffset = new Vector3(0.08f, -0.08f, 0.6f);

        /// <summary>Where the raised muzzle sits for a player: eye + right·x + up·y + forward·z.</summary>
        public static Vector3 RaisedMuzzle(Vector3 position, Vector3 right, Vector3 up, Vector3 forward)
        {
            // With world-aligned axes, an eye at (0, 1.6, 0) gives a muzzle at (0.08, 1.52, 0.6).
            return position
                + right * RaisedMuzzleOffset.x
                + up * RaisedMuzzleOffset.y
                + forward * RaisedMuzzleOffset.z;
        }

        /// <summary>
        /// Re-expresses a world offset in the facing's yaw-only frame: x along right, y kept,
        /// z along forward. Pitch and roll drop out.
        /// </summary>
        public static Vector3 ToYawFrame(Vector3 offset, Vector3 facing)
        {
            // Only x and z are projected, and y passes through. Facing +X gives forward (1,0,0)
            // and right (0,0,-1), so world offset (0,0,1) becomes (-1,0,0).
            Axes(facing, out var right, out var forward);
            return new Vector3(
                offset.x * right.x + offset.z * right.z,
                offset.y,
                offset.x * forward.x + offset.z * forward.z);
        }

        /// <summary>The inverse of <see cref="ToYawFrame"/>: a yaw-frame offset back into real
        /// world space.</summary>
        public static Vector3 FromYawFrame(Vector3 local, Vector3 facing)
        {
            Axes(facing, out var right, out var forward);
            // Right and forward are unit and perpendicular, so summing the scaled axes undoes the
            // projection exactly.
            return right * local.x + new Vector3(0f, local.y, 0f) + forward * local.z;
        }

        /// <summary>
        /// The horizontal axes of a facing: forward is the facing flattened and normalised, or +Z
        /// when the facing is (nearly) vertical.
        /// </summary>
        private static void Axes(Vector3 facing, out Vector3 right, out Vector3 forward)
        {
            var f = new Vector3(facing.x, 0f, facing.z);
            var len = Mathf.Sqrt(f.x * f.x + f.z * f.z);

            // A horizontal length under 1e-3 would mean dividing by almost nothing, so straight up
            // or down falls back to +Z.
            forward = len < 1e-3f ? new Vector3(0f, 0f, 1f) : new Vector3(f.x / len, 0f, f.z / len);
            // forward turned 90° about up.
            right = new Vector3(forward.z, 0f, -forward.x);
        }

        /// <summary>
        /// A part that rides rigidly with a node: its rest pose, taken while the node stood at
        /// <paramref name="nodeRest"/>, carried along to where the node stands now. All three
        /// frames are in the same (holder) space.
        /// </summary>
        public static ForgeVisual.GunFrame Follow(in ForgeVisual.GunFrame nodeRest, in ForgeVisual.GunFrame nodeNow,
            in ForgeVisual.GunFrame partRest)
        {
            // The node's turn since rest, applied to the part's offset from the node and to the
            // part's own rotation.
            var turn = System.Numerics.Quaternion.Normalize(
                nodeNow.Rotation * System.Numerics.Quaternion.Inverse(nodeRest.Rotation));
            var offset = System.Numerics.Vector3.Transform(partRest.Position - nodeRest.Position, turn);
            return new ForgeVisual.GunFrame(nodeNow.Position + offset,
                System.Numerics.Quaternion.Normalize(turn * partRest.Rotation));
        }

        /// <summary>
        /// A hand target that moves with a hand node as well as with the gun: it stays at its
        /// rest offset from the hand, that offset turned as the gun (the grip) has turned, and it
        /// takes on the hand's own turn since rest. A hand that stands still against the gun
        /// gives exactly <see cref="Follow"/>.
        /// </summary>
        public static ForgeVisual.GunFrame FollowHand(in ForgeVisual.GunFrame gripRest, in ForgeVisual.GunFrame gripNow,
            in ForgeVisual.GunFrame handRest, in ForgeVisual.GunFrame handNow, in ForgeVisual.GunFrame targetRest)
        {
            var gunTurn = System.Numerics.Quaternion.Normalize(
                gripNow.Rotation * System.Numerics.Quaternion.Inverse(gripRest.Rotation));
            var handTurn = System.Numerics.Quaternion.Normalize(
                handNow.Rotation * System.Numerics.Quaternion.Inverse(handRest.Rotation));
            var offset = System.Numerics.Vector3.Transform(targetRest.Position - handRest.Position, gunTurn);
            return new ForgeVisual.GunFrame(handNow.Position + offset,
                System.Numerics.Quaternion.Normalize(handTurn * targetRest.Rotation));
        }
    }
}
