// Stand-in for Unity's SkinnedMeshRenderer, written from ForgeCore's callers: it holds its mesh, bones and local
// bounds; nothing is skinned.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public class SkinnedMeshRenderer : Renderer
{
    private Transform[] _bones = new Transform[0];

    public SkinnedMeshRenderer(nint pointer) : base(pointer)
    {
    }

    public SkinnedMeshRenderer() : base(0)
    {
    }

    public Mesh sharedMesh { get; set; }

    public Transform rootBone { get; set; }

    public Bounds localBounds { get; set; }

    public bool updateWhenOffscreen { get; set; }

    public Il2CppReferenceArray<Transform> bones
    {
        get => new((Transform[])_bones.Clone());
        set => _bones = (Transform[])value ?? new Transform[0];
    }

    /// <summary>Copies the shared mesh into the given one: the pose as it stands, without skinning.</summary>
    public void BakeMesh(Mesh mesh)
    {
        if (sharedMesh != null)
            mesh.CopyFrom(sharedMesh);
    }

    /// <summary>The local bounds, moved by the root bone (or the renderer's own transform).</summary>
    internal override Bounds WorldBounds() =>
        Transformed(localBounds, (rootBone != null ? rootBone : transform).localToWorldMatrix);
}
