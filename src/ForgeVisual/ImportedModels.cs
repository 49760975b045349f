/*
 * ImportedModelResult carries either a model or a failure, and Ok is true only when a model is
 * present. ImportedModel holds one mesh and its material slots and builds scene objects from them
 * in Spawn: either a static renderer with child quads for facing parts, or a skinned renderer over
 * a bone hierarchy rebuilt from rest matrices. Every spawned root is tracked so DestroySpawned can
 * remove them together.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace ForgeVisual;

public sealed class ImportedModelResult
{
    internal ImportedModelResult(ImportedModel model, ImportedModelFailure failure)
    { Model = model; Failure = failure; }
    public bool Ok => Model != null;
    public ImportedModel Model { get; }
    public ImportedModelFailure Failure { get; }
}

// One separately-drawn mesh of a model's facing group, placed at its pivot with its stand rotation.
public sealed class ImportedModelPart
{
    internal ImportedModelPart(Mesh mesh, Vector3 pivot, Quaternion stand,
                               IReadOnlyList<ImportedSubmesh> runs)
    {
        Mesh = mesh; Pivot = pivot; Stand = stand; Submeshes = runs;
    }
    /// <summary>
    /// Starts empty and is filled from outside the constructor; Materials exposes this same array,
    /// not a copy.
    /// </summary>
    internal Material[] Slots = Array.Empty<Material>();
    public Mesh Mesh { get; }
    public Vector3 Pivot { get; }
    public Quaternion Stand { get; }
    public IReadOnlyList<Material> Materials => Slots;
    public IReadOnlyList<ImportedSubmesh> Submeshes { get; }
}

// Spawn builds new objects only. Meshes and materials remain shared.
public sealed class ImportedModel
{
    private readonly Mesh _mesh;
    private readonly Material[] _slots;
    private readonly Matrix4x4[] _rest;
    private readonly List<GameObject> _spawned = new();
    internal ImportedModel(ImportedModelDescriptor descriptor, Mesh mesh, Material[] slots,
                           List<UnityEngine.Object> owned, Matrix4x4[] rest,
                           Mesh[] collision, ImportedModelPart[] facing)
    {
        Descriptor = descriptor;
        _mesh = mesh;
        _slots = slots;
        _rest = rest;
        Owned = owned;
        CollisionMeshes = collision;
        FacingParts = facing;
    }
    /// <summary>
    /// Rest matrices are what make a model skinned; without them Spawn takes the static path.
    /// </summary>
    public bool Skinned => _rest != null;
    public ImportedModelDescriptor Descriptor { get; }
    public Mesh Mesh => _mesh;
    public IReadOnlyList<Material> Materials => _slots;
    public IReadOnlyList<Mesh> CollisionMeshes { get; }
    public IReadOnlyList<ImportedModelPart> FacingParts { get; }
    internal List<UnityEngine.Object> Owned { get; }

    public GameObject Spawn(Transform parent = null, string name = null)
    {
        // Without a name, the first eight characters of the mesh hash label the root.
        var root = new GameObject(name ?? "Imported " + Descriptor.MeshSha256[..8]);
        if (parent != null) root.transform.SetParent(parent, false);
        if (_rest == null)
        {
            root.AddComponent<MeshFilter>().sharedMesh = _mesh;
            root.AddComponent<MeshRenderer>().sharedMaterials = new Il2CppReferenceArray<Material>(_slots);
            // Facing parts are added only on the static path; skinned models never get them.
            foreach (var part in FacingParts)
            {
                var quad = new GameObject(root.name + " facing");
                quad.transform.SetParent(root.transform, false);
                quad.transform.localPosition = part.Pivot;
                quad.transform.localRotation = part.Stand;
                quad.AddComponent<MeshFilter>().sharedMesh = part.Mesh;
                quad.AddComponent<MeshRenderer>().sharedMaterials = new Il2CppReferenceArray<Material>(part.Slots);
                // Facing parts turn about their yaw toward the camera.
                CameraFacing.Follow(quad.transform, Facing.YawToCamera);
            }
        }
        else
        {
            // Parents must come before their children in the bone list, because nodes[p] is read
            // while building bone i.
            var bones = Descriptor.Bones; var nodes = new Transform[bones.Count];
            for (var i = 0; i < nodes.Length; i++)
            {
                var t = new GameObject(bones[i].Name).transform;
                var p = bones[i].Parent;
                t.SetParent(p < 0 ? root.transform : nodes[p], false);
                // Rest matrices are model space, so a child's local transform is its parent's
                // inverse times its own; a parent at (0,1,0) and a child at (0,2,0), both
                // unrotated, give a local position of (0,1,0).
                var local = p < 0 ? _rest[i] : _rest[p].inverse * _rest[i];
                t.localPosition = local.GetColumn(3); t.localRotation = local.rotation; t.localScale = local.lossyScale;
                nodes[i] = t;
            }
            var r = root.AddComponent<SkinnedMeshRenderer>();
            // The first bone is the root bone, so bone 0 is expected to be the top of the
            // hierarchy.
            r.sharedMesh = _mesh; r.bones = new Il2CppReferenceArray<Transform>(nodes); r.rootBone = nodes[0];
            r.sharedMaterials = new Il2CppReferenceArray<Material>(_slots);
        }
        // Dead entries are pruned on each spawn so the list holds only live roots.
        _spawned.RemoveAll(s => s == null || s.WasCollected); _spawned.Add(root);
        return root;
    }

    internal void DestroySpawned()
    {
        // Roots already destroyed or collected are skipped; the list is emptied either way.
        foreach (var s in _spawned) if (s != null && !s.WasCollected) UnityEngine.Object.Destroy(s);
        _spawned.Clear();
    }
}
