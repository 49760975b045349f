/*
 * Builds, for one skinned renderer, a copy of its mesh without the triangles that depend on chosen
 * bones, and switches every live renderer between that cut mesh and the whole mesh. Make turns the
 * left-out transforms into a keep flag per bone, then uses MeshCut to get keep flags per vertex
 * and the kept triangles per submesh. The constructor adds the result to the static Live list. A
 * shared count of whole-body views decides which mesh is in place: the cut one while the count is
 * zero, the whole one otherwise.
 */
using System;
using System.Collections.Generic;
using ForgeCore;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace ForgeVisual;

public sealed partial class OwnBodyCut : IDisposable
{
    /// <summary>
    /// Returns null when the renderer has no shared mesh. Otherwise the result owns the cut copy,
    /// and disposing it puts the whole mesh back and destroys the copy.
    /// </summary>
    internal static OwnBodyCut Make(SkinnedMeshRenderer renderer, IReadOnlyList<Transform> leftOut)
    {
        Mesh source = renderer.sharedMesh;
        if (source == null) return null;
        var bones = renderer.bones;
        // Transforms are matched by native pointer, and null entries in leftOut are skipped.
        HashSet<nint> gone = new();
        foreach (Transform t in leftOut) if (t != null) gone.Add(t.Pointer);
        bool[] kept = new bool[bones.Length];
        // A bone is kept unless it, or one of its ancestors, is in leftOut. A null bone slot is
        // kept.
        for (int i = 0; i < bones.Length; i++)
        {
            kept[i] = true;
            // The walk climbs to the scene root, so leaving out an upper arm also drops every bone
            // below it, such as the hand and the fingers.
            for (Transform t = bones[i]; t != null; t = t.parent)
                if (gone.Contains(t.Pointer)) { kept[i] = false; break; }
        }
        // Bone indices point into the renderer's bones array, which is the array that kept is
        // indexed by.
        BoneWeight[] boneWeights = Il2CppArrays.ToManaged(source.boneWeights);
        Weights4[] weights = new Weights4[boneWeights.Length];
        for (int v = 0; v < boneWeights.Length; v++)
        {
            BoneWeight w = boneWeights[v];
            weights[v] = new Weights4 { I0 = w.boneIndex0, I1 = w.boneIndex1, I2 = w.boneIndex2, I3 = w.boneIndex3,
                W0 = w.weight0, W1 = w.weight1, W2 = w.weight2, W3 = w.weight3 };
        }
        bool[] keep = MeshCut.KeepVertices(weights, kept);

        Vector3[] positions = Il2CppArrays.ToManaged(source.vertices);
        // Each vertex is stored as an x,y,z triple, so vertex v sits at indices 3v to 3v+2.
        float[] flatPositions = new float[positions.Length * 3];
        for (int v = 0; v < positions.Length; v++) { flatPositions[v * 3] = positions[v].x; flatPositions[v * 3 + 1] = positions[v].y; flatPositions[v * 3 + 2] = positions[v].z; }
        Vector3[] normals = Il2CppArrays.ToManaged(source.normals);
        float[] flatNormals = new float[normals.Length * 3];
        for (int v = 0; v < normals.Length; v++) { flatNormals[v * 3] = normals[v].x; flatNormals[v * 3 + 1] = normals[v].y; flatNormals[v * 3 + 2] = normals[v].z; }

        // Working on an instantiated copy leaves the shared source mesh untouched.
        Mesh cut = UnityEngine.Object.Instantiate(source);
        cut.name = source.name + ".first-person";
        for (int sub = 0; sub < source.subMeshCount; sub++)
        {
            int[] part = MeshCut.KeepTriangles(Il2CppArrays.ToManaged(source.GetTriangles(sub)), keep);
            // The last argument makes Unity recompute the bounds from the reduced triangles.
            cut.SetTriangles(Il2CppArrays.ToGame(MeshCut.WithoutBackCopies(part, flatPositions, flatNormals)), sub, true);
        }
        return new OwnBodyCut(renderer, source, cut);
    }

    private static readonly List<OwnBodyCut> Live = new();
    private static readonly MaterialPropertyBlock Empty = new();
    private static readonly MaterialPropertyBlock NoOutline = Blocked();

    // How many whole-body views are alive at once. The cut mesh stands in while none are.
    private static int _views;

    private readonly SkinnedMeshRenderer _renderer;
    private readonly Mesh _whole;
    private readonly Mesh _cut;

    private OwnBodyCut(SkinnedMeshRenderer renderer, Mesh whole, Mesh cut)
    {
        _renderer = renderer;
        _whole = whole;
        _cut = cut;
        // Swap takes the mesh to take out and the mesh to put in. The cut mesh goes in at once
        // only if no whole-body view is open.
        if (_views == 0) Swap(_whole, _cut);
        Live.Add(this);
    }

    internal static void Made(Renderer renderer, Renderer copy)
    {
        if (_views > 0) return;
        foreach (OwnBodyCut cut in Live)
            if (cut._renderer != null && cut._renderer.Pointer == renderer.Pointer)
                Outline(copy, false);
    }

    private static void Outline(Renderer r, bool drawn)
    {
        // One block is set per material slot. Empty restores the material's own values, and
        // NoOutline forces the outline width to zero.
        for (int i = 0; i < r.sharedMaterials.Length; i++)
            r.SetPropertyBlock(drawn ? Empty : NoOutline, i);
    }

    private static MaterialPropertyBlock Blocked()
    {
        MaterialPropertyBlock block = new();
        block.SetFloat(Shader.PropertyToID("_OutlineWidth"), 0f);
        return block;
    }

    internal static void ShowWhole(bool whole)
    {
        bool was = _views > 0;
        // The count is clamped at zero. Example: from 1, true gives 2 and returns early, since
        // both values are above zero. From 1, false gives 0, and every entry swaps back to its cut
        // mesh.
        _views = Math.Max(0, _views + (whole ? 1 : -1));
        if (was == _views > 0) return;
        // Entries whose renderer is gone are pruned before any swap.
        Live.RemoveAll(c => c._renderer == null || c._renderer.WasCollected);
        foreach (OwnBodyCut cut in Live) cut.Swap(was ? cut._whole : cut._cut, was ? cut._cut : cut._whole);
    }

    public void Dispose()
    {
        // If Remove fails, the object was already disposed, so a second Dispose does nothing.
        if (!Live.Remove(this)) return;
        // While a view is open the whole mesh is already in place, so only the zero case swaps
        // back.
        if (_views == 0) Swap(_cut, _whole);
        if (_cut != null && !_cut.WasCollected) UnityEngine.Object.Destroy(_cut);
    }
}
