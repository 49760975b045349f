using System;
using System.Collections.Generic;
using Agents;
using Player;
using UnityEngine;
using ForgeCore;

namespace ForgeVisual;

public sealed class FirstPersonWearOptions
{
    public BodyParts Hide { get; set; } =
        BodyParts.Head | BodyParts.Torso | BodyParts.Legs;
    public IReadOnlyCollection<string> FollowParent { get; set; }
    public IReadOnlyCollection<int> LeaveOut { get; set; }
    public bool Descendants { get; set; }
    public string Label { get; set; }

    // Named bones; see WearBone. Empty when there are none.
    public IReadOnlyList<WearBone> Bones { get; set; } = Array.Empty<WearBone>();
}

internal static class BodyConvert
{
    /// <summary>
    /// Component-wise conversions between Unity and System.Numerics types.
    /// </summary>
    internal static System.Numerics.Vector3 N(Vector3 v) => new(v.x, v.y, v.z);
    internal static System.Numerics.Quaternion N(Quaternion q) => new(q.x, q.y, q.z, q.w);
    internal static Quaternion U(System.Numerics.Quaternion q) => new() { x = q.X, y = q.Y, z = q.Z, w = q.W };
    internal static Vector3 U(System.Numerics.Vector3 v) => new() { x = v.X, y = v.Y, z = v.Z };
    internal static System.Numerics.Vector3 Position(IntPtr transform) => N(EngineCalls.Position(transform));

    // Every bone a loaded skin could put weight on, measured once at rest, keyed by the bone's own address.
    internal static Dictionary<IntPtr, Matrix4x4> BindRest(Component root, Transform frame)
    {
        var world = new Dictionary<IntPtr, Matrix4x4>();
        var worldToFrame = frame.worldToLocalMatrix;
        // Every skinned mesh the model owns, the body's as well.
        foreach (var smr in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            var mesh = smr == null ? null : smr.sharedMesh;
            if (mesh == null) continue;
            var bones = smr.bones;
            var bind = mesh.bindposes;
            if (bones == null || bind == null || bind.Length != bones.Length) continue;
            // Mesh to frame is computed once per renderer.
            var localToFrame = worldToFrame * smr.transform.localToWorldMatrix;
            for (var i = 0; i < bones.Length; i++)
            {
                if (bones[i] == null || world.ContainsKey(bones[i].Pointer)) continue;
                world[bones[i].Pointer] = localToFrame * bind[i].inverse;
            }
        }
        return world;
    }

    // True when this client owns the body: it is locally owned and its owner is the local player.
    internal static bool IsLocal(PlayerAgent agent) =>
        agent.IsLocallyOwned && agent.Owner != null && Session.LocalLookup != 0 && agent.Owner.Lookup == Session.LocalLookup;
}
