/*
 * Copies an equipped item's mesh and skinned renderers into a new, inactive GameObject on the
 * given layer. Skinned meshes are baked into new meshes at their current pose, and static ones
 * share the source mesh. Each part is placed at its transform relative to the item root and keeps
 * the source's materials, passed through LitMaterial.ForWorld, and its property block. Build
 * returns null while gear is still spawning; on no mesh or an exception it returns a failed copy
 * with no root. After building, Place poses the root, Show toggles it, Resize and ShadowOnly
 * adjust it, and Destroy frees the root and the baked meshes.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace ForgeVisual;

/// <summary>
/// A copy of the equipped item's meshes and materials, in a GameObject of its own on the given layer.
/// </summary>
internal sealed class HeldCopy
{
    /// <summary>
    /// Null in a copy made by Failure, which is what Failed reports.
    /// </summary>
    readonly GameObject _root;
    readonly Renderer[] _renderers;
    /// <summary>
    /// Meshes made by BakeMesh belong to this copy and are freed in Destroy; static parts share the
    /// source's mesh, which Destroy leaves alone.
    /// </summary>
    readonly Mesh[] _baked;
    /// <summary>
    /// Kept in the item root's local space; Muzzle maps it through the copy's root, so it follows
    /// the copy wherever it is placed.
    /// </summary>
    readonly Vector3 _muzzle;
    /// <summary>
    /// Resize multiplies this by its argument, e.g. an item lossy scale of 0.8 and a scale of 1.25
    /// give a root scale of 1.
    /// </summary>
    readonly float _itemScale;
    /// <summary>
    /// The last ShadowOnly state, so repeating the same call does nothing.
    /// </summary>
    bool _shadowOnly;

    HeldCopy(int sourceId, GunMount mount, GameObject root, Renderer[] renderers, Mesh[] baked, Vector3 muzzle, float itemScale)
    {
        SourceId = sourceId; Mount = mount;
        _root = root; _renderers = renderers; _baked = baked; _muzzle = muzzle; _itemScale = itemScale;
    }

    internal int SourceId { get; }
    internal GunMount? Mount { get; }
    internal bool Failed => _root == null;
    internal bool Shown => _root != null && !_root.WasCollected && _root.activeSelf;
    internal Vector3 Muzzle => _root.transform.TransformPoint(_muzzle);

    internal static HeldCopy? Build(ItemEquippable item, GunMount? mount, int layer, bool thirdPerson, string label)
    {
        string name = item.name;
        GameObject? root = null;
        try
        {
            // A gear item whose parts have not finished spawning is not copied yet.
            if (item.GearPartHolder != null && !item.m_gearSpawnComplete) return null;

            Transform itemRoot = item.transform;
            // Taken once so that every part's pose is expressed relative to the item root, which
            // the copy's root stands in for.
            Matrix4x4 worldToItem = itemRoot.worldToLocalMatrix;
            var links = new List<(Renderer Source, SkinnedMeshRenderer? Skinned, Mesh? Static)>();
            foreach (Renderer rend in item.GetComponentsInChildren<Renderer>(true))
            {
                if (rend == null) continue;
                // Parts the mount hides stay out of the copy as well.
                if (mount != null && mount.IsHiddenPart(rend.transform)) continue;
                var skinned = rend.TryCast<SkinnedMeshRenderer>();
                // A skinned renderer without a mesh is skipped, and continue keeps skinned
                // renderers out of the MeshRenderer test below.
                if (skinned != null) { if (skinned.sharedMesh != null) links.Add((rend, skinned, null)); continue; }
                if (rend.TryCast<MeshRenderer>() == null) continue;
                var filter = rend.GetComponent<MeshFilter>();
                if (filter != null && filter.sharedMesh != null) links.Add((rend, null, filter.sharedMesh));
            }
            if (links.Count == 0)
            {
                Plugin.Logger.ErrorOnce("visual-held-copy-item-has-no-mesh",
                    $"ForgeVisual held copy {label}: the item {name} has no mesh to copy; the hand holds nothing.");
                return Failure(item, mount);
            }

            var renderers = new List<Renderer>();
            var baked = new List<Mesh>();
            root = new GameObject("ForgeVisual.HeldItem");
            root.layer = layer;
            root.SetActive(false);                               // built whole, shown when it has a pose
            var propertyBlock = new MaterialPropertyBlock();

            foreach ((Renderer source, SkinnedMeshRenderer? skinned, Mesh? staticMesh) in links)
            {
                // Each link sets either Skinned or Static, so this is non-null whenever skinned is
                // null.
                Mesh mesh = staticMesh!;
                if (skinned != null)
                {
                    mesh = new Mesh();
                    skinned.BakeMesh(mesh);                      // the skinned pose as it stands now
                    baked.Add(mesh);
                }

                // Maps part-local space to item-local space, so the columns give the part's
                // position, axes and scale under the copy's root.
                Matrix4x4 relative = worldToItem * source.transform.localToWorldMatrix;
                var part = new GameObject(source.gameObject.name) { layer = layer };
                Transform p = part.transform;
                p.SetParent(root.transform, false);
                p.localPosition = relative.GetColumn(3);
                Vector3 x = relative.GetColumn(0), y = relative.GetColumn(1), z = relative.GetColumn(2);
                // Rotation is rebuilt from the forward (z) and up (y) columns.
                p.localRotation = Quaternion.LookRotation(z, y);
                // Static parts take each column's length as their scale on that axis, e.g. a y
                // column of (0,2,0) gives 2; baked parts get unit scale.
                p.localScale = skinned != null ? Vector3.one : new Vector3(x.magnitude, y.magnitude, z.magnitude);
                part.AddComponent<MeshFilter>().sharedMesh = mesh;

                MeshRenderer copy = part.AddComponent<MeshRenderer>();
                // Unity returns a copy of the materials array here, so swapping entries leaves the
                // source renderer's materials unchanged.
                Il2CppReferenceArray<Material> mats = source.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                    if (mats[i] != null) mats[i] = LitMaterial.ForWorld(mats[i]);
                copy.sharedMaterials = mats;
                // Carries per-renderer overrides set on the source over to the copy.
                source.GetPropertyBlock(propertyBlock);
                copy.SetPropertyBlock(propertyBlock);
                renderers.Add(copy);
            }

            Transform? barrel = item.MuzzleAlign;
            // Without a muzzle transform, a point half a unit forward is used.
            Vector3 muzzle = barrel != null && !barrel.WasCollected
                ? itemRoot.InverseTransformPoint(barrel.position)
                : Vector3.forward * 0.5f;                        // no muzzle: the tracer still has somewhere to go

            return new HeldCopy(item.GetInstanceID(), mount, root, renderers.ToArray(), baked.ToArray(),
                muzzle, thirdPerson ? itemRoot.lossyScale.x : 1f);
        }
        catch (Exception ex)
        {
            Plugin.Logger.ErrorOnce("visual-held-copy-copying-item-failed-hand",
                $"ForgeVisual held copy {label}: copying the item {name} failed; the hand holds nothing: {ex}");
            // Destroys a partly built root so that a failure leaves nothing behind in the scene.
            if (root != null && !root.WasCollected) UnityEngine.Object.Destroy(root);
            return Failure(item, mount);
        }
    }

    static HeldCopy Failure(ItemEquippable item, GunMount? mount)
        => new HeldCopy(item.GetInstanceID(), mount, null!, Array.Empty<Renderer>(), Array.Empty<Mesh>(), Vector3.zero, 1f);

    internal void Resize(float scale)
    {
        if (_root != null && !_root.WasCollected) _root.transform.localScale = Vector3.one * (_itemScale * scale);
    }

    internal void Place(bool carried, Quaternion turn, Transform source, Transform bodyHand, Transform modelHand, float scale)
    {
        if (_root == null || _root.WasCollected) return;
        var visualHand = BodyConvert.N(modelHand.position);
        // When carried, no turn is applied and the model hand serves as both hand positions;
        // otherwise the turn and the body hand are used.
        System.Numerics.Vector3 pos = HeldPlacement.Position(carried ? System.Numerics.Quaternion.Identity : BodyConvert.N(turn),
            BodyConvert.N(source.position), carried ? visualHand : BodyConvert.N(bodyHand.position), visualHand, scale);
        Quaternion rot = source.rotation;
        // A carried copy keeps the source's rotation; otherwise the turn is applied on top of it.
        _root.transform.SetPositionAndRotation(BodyConvert.U(pos), carried ? rot : turn * rot);
    }

    internal void Show(bool on)
    {
        // SetActive is called only when the state changes.
        if (_root != null && !_root.WasCollected && _root.activeSelf != on) _root.SetActive(on);
    }

    /// <summary>Switches the copy's renderers to shadow-only drawing, or back.</summary>
    internal void ShadowOnly(bool on)
    {
        if (on == _shadowOnly) return;
        _shadowOnly = on;
        for (int i = 0; i < _renderers.Length; i++)
            if (_renderers[i] != null && !_renderers[i].WasCollected) SurfaceLook.SetShadowOnly(_renderers[i], on);
    }

    internal void Destroy()
    {
        if (_root != null && !_root.WasCollected) UnityEngine.Object.Destroy(_root);
        for (int i = 0; i < _baked.Length; i++)
            if (_baked[i] != null && !_baked[i].WasCollected) UnityEngine.Object.Destroy(_baked[i]);
    }
}
