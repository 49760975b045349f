using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

using ForgeCore;

namespace ForgeVisual;

// Draws the meshes of many items at up to 1023 items per call rather than one
// each. Culled against the camera's own volume, per their bounds - what
// DrawMeshInstanced doesn't.

/// <summary>
/// One mesh to draw: its materials, where it sits relative to its anchor and,
/// optionally, which sub-meshes only cast shadows. Draws that share mesh,
/// materials and shadow flags are batched together
/// (<see cref="InstancedMeshBatches.Register"/>).
/// </summary>
/// <param name="Local">Relative to the anchor.</param>
/// <param name="ShadowOnly"><c>null</c> for none, otherwise one flag per
/// <paramref name="Materials"/> sub-mesh: true makes the sub-mesh a shadow
/// caster with no surface of its own, false draws it as usual
/// (a prop's "model.shd.0" is not drawn by the game - only its shadow is).</param>
public readonly record struct InstancedDraw(Mesh Mesh, Material[] Materials, Matrix4x4 Local, bool[] ShadowOnly = null);

/// <summary>
/// Keeps every registered group until Clear or until its anchor is gone; Register only adds, so
/// registering the same anchor twice draws it twice.
/// </summary>
public static class InstancedMeshBatches
{
    /// <summary>One DrawMeshInstanced call's worth - Unity's own ceiling.</summary>
    public const int ChunkSize = 1023;

    /// <summary>
    /// Batches <paramref name="draws"/> under <paramref name="anchor"/> for
    /// drawing, 1023 at a time; the anchor decides whether they are active and,
    /// without <paramref name="layer"/>, on which layer they are drawn.
    /// <see cref="Draw"/> is what draws them.
    /// </summary>
    /// <param name="instanced">False forgoes DrawMeshInstanced for an individual
    /// draw per member, for shaders that instancing does not reach.</param>
    public static void Register(Transform anchor, List<InstancedDraw> draws, int? layer = null, bool instanced = true)
    {
        // Members that share mesh, materials and shadow-only flags form one
        // group; its own shader, or its own shadows-only, is as much an
        // identifier as the mesh.
        var groups = new Dictionary<(nint, Material[], bool[]), List<Matrix4x4>>();
        // The key compares the Material[] and bool[] by reference, so equal contents in separate
        // arrays form separate groups. A null ShadowOnly is a key of its own.
        foreach (var (mesh, materials, local, shadowOnly) in draws)
        {
            if (mesh == null) continue;
            var key = (mesh.Pointer, materials, shadowOnly);
            if (!groups.TryGetValue(key, out var list)) groups[key] = list = new();
            list.Add(local);
        }

        // A second pass over draws, so groups come out in the order of their first member. Remove
        // makes each group's later members find nothing and skip.
        foreach (var (mesh, materials, _, shadowOnly) in draws)
        {
            if (mesh == null || !groups.Remove((mesh.Pointer, materials, shadowOnly), out var bunch)) continue;

            if (instanced) foreach (var material in materials)
            {
                // Instanced draws need instancing on in their materials.
                if (material != null) material.enableInstancing = true;
            }

            // Sorted along x and cut into chunks of up to 1023, each with the
            // bounds of its matrices for culling.
            bunch.Sort((a, b) => a.m03.CompareTo(b.m03));
            // Rounds up: 2500 matrices make 3 chunks of 1023, 1023 and 454. A group always has at
            // least one member, so at least one chunk.
            var chunks = new Chunk[(bunch.Count + ChunkSize - 1) / ChunkSize];
            for (var c = 0; c < chunks.Length; c++)
            {
                var chunk = chunks[c] = new Chunk();
                chunk.Count = Math.Min(ChunkSize, bunch.Count - c * ChunkSize);
                chunk.Local = new Matrix4x4[chunk.Count];
                bunch.CopyTo(c * ChunkSize, chunk.Local, 0, chunk.Count);
                // Encloses the mesh bounds under every local matrix, giving one box per chunk for
                // culling.
                chunk.LocalBounds = Enclose(mesh.bounds, chunk.Local, chunk.Count, Matrix4x4.identity);
                for (var i = 0; i < chunk.Count; i++) chunk.World[i] = chunk.Local[i];
            }
            // Only the first member's Local matters here; the rest are already in bunch.
            Groups.Add(new()
            {
                Anchor = anchor, Mesh = mesh, Materials = materials, ShadowOnly = shadowOnly,
                Chunks = chunks,
                SubMeshes = Math.Min(mesh.subMeshCount, materials.Length),
                Layer = layer, Instanced = instanced,
            });
        }
    }

    /// <summary>
    /// Draws every registered group until it is cleared, from its anchor's
    /// transform, skipping inactive anchors and chunks outside the camera's
    /// view. A group under an item held in first person is drawn on layer 12
    /// with first-person materials, unless Register gave it a layer of its own.
    /// </summary>
    public static void Draw()
    {
        if (Groups.Count == 0) return;
        var camera = Scene.EyeCamera;
        // With no camera, Planes is never read and every chunk is drawn.
        if (camera != null) GeometryUtility.CalculateFrustumPlanes(camera, Planes);
        // Runs backwards so RemoveAt does not skip the next group.
        for (var i = Groups.Count - 1; i >= 0; i--)
        {
            var group = Groups[i];
            if (group.Anchor.Gone()) { Groups.RemoveAt(i); continue; }
            var anchorObject = group.AnchorObject ??= group.Anchor.gameObject;
            if (!anchorObject.activeInHierarchy) continue;

            var layer = group.Layer ?? anchorObject.layer;
            // && binds before ||. SeenLayer starts at -1, which no layer has, so the first Draw
            // always looks the item up.
            if (layer != group.SeenLayer || group.Item != null && group.Item.Gone())
            {
                group.SeenLayer = layer;
                // Searches the anchor itself and then its parents.
                group.Item = group.Anchor.GetComponentInParent<ItemEquippable>();
                group.OnFirstPersonItem = group.Item != null && group.Item.IsFirstPerson;
                if (group.Item != null) ReportView(group, layer);
            }
            else if (group.Item != null)
            {
                // Whether the item is held in first person - told as it starts or
                // stops being so rather than each frame.
                var first = group.Item.IsFirstPerson;
                if (first != group.OnFirstPersonItem)
                {
                    group.OnFirstPersonItem = first;
                    ReportView(group, first && group.Layer == null ? GunMount.FirstPersonLayer : layer);
                }
            }
            // An item held in first person goes to the first-person layer,
            // unless Register fixed the layer.
            if (group.OnFirstPersonItem && group.Layer == null) layer = GunMount.FirstPersonLayer;
            // An anchor already on layer 12 also counts as first person, even without an item.
            var firstPerson = group.OnFirstPersonItem || layer == GunMount.FirstPersonLayer;
            // First-person materials are converted once and kept for the group's lifetime.
            var materials = !firstPerson ? group.Materials : group.FirstPerson ??= Array.ConvertAll(group.Materials, LitMaterial.FirstPerson);

            var local = group.Anchor.localToWorldMatrix;
            // World matrices and bounds are recomputed only when the anchor's matrix differs from
            // last frame's. A still anchor costs no matrix work.
            var changed = !group.HasLast || !Vec.Same(local, group.Last);
            if (changed) { group.Last = local; group.HasLast = true; }

            foreach (var chunk in group.Chunks)
            {
                if (changed)
                {
                    for (var m = 0; m < chunk.Count; m++) chunk.World[m] = Vec.Multiply(local, chunk.Local[m]);
                    // Carries the chunk's local box by the anchor's matrix rather than
                    // re-enclosing every instance. The result may be looser, never smaller.
                    chunk.WorldBounds = Transformed(chunk.LocalBounds, local);
                }
                // Culled against the camera's volume - GPU instancing culls none.
                if (camera == null || GeometryUtility.TestPlanesAABB(Planes, chunk.WorldBounds))
                    for (var sub = 0; sub < group.SubMeshes; sub++)
                    {
                        var material = materials[sub];
                        if (material == null) continue;
                        // A shadow-only sub-mesh casts shadows but is not drawn itself.
                        var shadowOnly = group.ShadowOnly?[sub] ?? false;
                        // Instanced draws cast shadows only from shadow-only sub-meshes, and
                        // receive none.
                        if (group.Instanced)
                            Graphics.DrawMeshInstanced(group.Mesh, sub, material, chunk.World, chunk.Count, null,
                                shadowOnly ? ShadowCastingMode.ShadowsOnly : ShadowCastingMode.Off,
                                false, layer);
                        else
                        {
                            // Out of first person the mesh casts and receives
                            // shadows; in first person it does neither.
                            var bodyItem = !firstPerson;
                            var casting = shadowOnly ? ShadowCastingMode.ShadowsOnly
                                : bodyItem ? ShadowCastingMode.On : ShadowCastingMode.Off;
                            // One call per matrix; only Count entries of World are filled.
                            for (var m = 0; m < chunk.Count; m++)
                                Graphics.DrawMesh(group.Mesh, chunk.World[m], material, layer, null, sub, null, casting, bodyItem);
                        }
                    }
            }
        }
    }

    public static void Clear() => Groups.Clear();

    static readonly List<Group> Groups = new();

    /// <summary>
    /// Allocated once and refilled by CalculateFrustumPlanes each frame.
    /// </summary>
    static readonly Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Plane> Planes = new(6);

    /// <summary>Receives a "model-draw-view:" line whenever a group under an
    /// item has its layer looked up anew or its first-person state changes.</summary>
    public static Action<string> ViewReport { get; set; }

    static void ReportView(Group group, int layer) => ViewReport?.Invoke("model-draw-view: anchor=" + group.Anchor.name +
        " parent=" + (group.Anchor.parent != null ? group.Anchor.parent.name : "none") +
        " layer=" + layer + " firstPerson=" + group.OnFirstPersonItem);

    static Bounds Enclose(Bounds mesh, Matrix4x4[] matrices, int count, Matrix4x4 outer)
    {
        Bounds bounds = default;
        var started = 0;
        for (var i = 0; i < count; i++) Models.Encapsulate(ref bounds, ref started, Vec.Multiply(outer, matrices[i]), mesh);
        return bounds;
    }

    static Bounds Transformed(Bounds local, Matrix4x4 matrix)
    {
        Bounds bounds = default;
        var started = 0;
        Models.Encapsulate(ref bounds, ref started, matrix, local);
        return bounds;
    }

    // Up to 1023 matrices of a group, relative to the anchor and in world space,
    // with their bounds in both.
    sealed class Chunk
    {
        internal Matrix4x4[] Local = Array.Empty<Matrix4x4>();
        /// <summary>
        /// Sized for a full chunk whatever Count is, and reused every frame.
        /// </summary>
        internal readonly Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Matrix4x4> World = new(ChunkSize);
        internal int Count;
        internal Bounds LocalBounds, WorldBounds;
    }

    sealed class Group
    {
        internal Transform Anchor;
        internal Mesh Mesh;
        internal Material[] Materials = Array.Empty<Material>();
        internal bool[] ShadowOnly;
        internal Chunk[] Chunks = Array.Empty<Chunk>();
        internal int SubMeshes;
        /// <summary>
        /// -1 makes the first Draw differ from any real layer.
        /// </summary>
        internal int SeenLayer = -1;
        internal int? Layer;
        internal Material[] FirstPerson;
        internal bool OnFirstPersonItem;
        internal ItemEquippable Item;
        internal bool Instanced;
        internal Matrix4x4 Last;
        /// <summary>
        /// False until the first Draw, which forces that first world computation.
        /// </summary>
        internal bool HasLast;
        internal GameObject AnchorObject;
    }
}
