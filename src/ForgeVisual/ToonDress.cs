using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace ForgeVisual;

/// <summary>
/// A renderer's sharedMaterials wrapped in their toon copies, with the lit ones kept to come back to.
/// </summary>
/// <remarks>
/// Set(null) restores the lit materials; Dispose does the same. Construction mutates nothing, so a caller
/// may discard a wrap it built without touching the renderer.
/// </remarks>
public sealed class ToonDress : IDisposable
{
    private readonly Renderer _renderer;
    private readonly Material[] _lit;
    private readonly bool[] _toon;
    private readonly IReadOnlyDictionary<string, float[]>?[] _parameters;
    private GameObject? _overlay;
    private readonly List<Object> _made = new();

    /// <summary>The tunable names the last Set that dressed the renderer could not place on the materials.</summary>
    public List<string> Unknown { get; } = new();

    private ToonDress(Renderer renderer, Material[] lit, bool[] toon,
        IReadOnlyDictionary<string, float[]>?[] parameters)
    {
        _renderer = renderer;
        _lit = lit;
        _toon = toon;
        _parameters = parameters;
    }

    public static ToonDress Wear(Renderer renderer, IReadOnlyList<bool> toon,
        IReadOnlyList<IReadOnlyDictionary<string, float[]>?>? parameters = null)
    {
        // A collected renderer is treated the same as null.
        if (renderer == null || renderer.WasCollected)
        {
            throw new ArgumentNullException(nameof(renderer));
        }

        // The lit set is copied into an array the wrap owns, so later writes to the renderer
        // cannot change what Clear restores.
        var shared = renderer.sharedMaterials;
        var lit = new Material[shared.Length];
        for (var i = 0; i < lit.Length; i++)
        {
            lit[i] = shared[i];
        }

        var mask = new bool[lit.Length];
        var slots = new IReadOnlyDictionary<string, float[]>?[lit.Length];
        for (var i = 0; i < lit.Length; i++)
        {
            // A slot is dressed only when the mask says so and it has a material. Slots past the
            // end of the mask stay lit.
            mask[i] = i < toon.Count && toon[i] && lit[i] != null;
            // A slot with no parameters gets null, which Apply treats as nothing to set.
            slots[i] = parameters != null && i < parameters.Count ? parameters[i] : null;
        }

        return new ToonDress(renderer, lit, mask, slots);
    }

    /// <summary>What the renderer carries now, or null for the lit materials.</summary>
    public ToonLighting? Lighting { get; private set; }

    /// <summary>Reverts if the renderer is gone; returns whether the wrap still holds.</summary>
    public bool Set(ToonLighting? lighting)
    {
        if (_renderer == null || _renderer.WasCollected)
        {
            return false;
        }

        // The previous dress is undone and its objects destroyed first, so repeated Sets never
        // stack overlays or leak materials.
        Clear();
        Lighting = null;
        if (lighting is not { } shade)
        {
            return true;
        }

        // Non-toon slots keep their lit material in the dressed copy.
        var dressed = (Material[])_lit.Clone();
        // Only deferred lighting needs overlay partners. Forward gets none and no child renderer.
        var partners = shade == ToonLighting.Deferred ? new Material[_lit.Length] : null;
        // Set(null) returns before this point, so Unknown still holds the last dressing's names.
        Unknown.Clear();
        for (var i = 0; i < _lit.Length; i++)
        {
            if (!_toon[i])
            {
                // The draw-nothing overlay fills every non-toon slot so the overlay keeps a full count.
                if (partners != null)
                {
                    partners[i] = Toon.Nothing();
                }

                continue;
            }

            var material = Toon.From(_lit[i], shade);
            if (material == null)
            {
                // Missing runs Clear, which destroys the materials already made in this pass. The
                // renderer has not been written yet, so it stays lit.
                return Missing(shade == ToonLighting.Forward
                    ? "ForgeVisual/ToonForward" : "ForgeVisual/ToonDeferred");
            }

            // Each material is tracked as soon as it is made, so a later failing slot still
            // destroys it.
            _made.Add(material);
            Unknown.AddRange(Toon.Apply(material, _parameters[i]));
            dressed[i] = material;
            if (partners != null)
            {
                var overlay = Toon.Overlay(material);
                if (overlay == null)
                {
                    return Missing("ForgeVisual/ToonOverlay");
                }

                _made.Add(overlay);
                partners[i] = overlay;
            }
        }

        // A null partner can only come from Toon.Nothing, which has no shader when LitCutout is
        // not loaded.
        if (partners != null && Array.Exists(partners, m => m == null))
        {
            return Missing("ForgeVisual/LitCutout");
        }

        // The renderer is written only after every slot succeeded, so any failure above leaves it
        // lit.
        _renderer.sharedMaterials = dressed;
        if (partners != null)
        {
            Overlay(partners);
        }

        Lighting = shade;
        return true;
    }

    /// <summary>Reverts to the lit materials and logs, once, which shader was missing.</summary>
    private bool Missing(string shader)
    {
        Clear();
        Plugin.Logger.ErrorOnce("visual-toon-shader-missing",
            "ForgeVisual's toon shader " + shader + " is not loaded; toon surfaces draw lit.");
        return false;
    }

    /// <summary>
    /// A child renderer drawing the same mesh with the overlay materials.
    /// </summary>
    /// <remarks>
    /// It casts two-sided shadows only when the body's own renderer does, none otherwise, and receives none.
    /// </remarks>
    private void Overlay(Material[] materials)
    {
        // The overlay shares the body's layer, so the same cameras and culling masks draw it.
        _overlay = new GameObject("ForgeToon overlay")
        {
            layer = _renderer.gameObject.layer,
        };
        // The local pose is kept rather than the world pose, so the overlay sits on the body and
        // follows it.
        _overlay.transform.SetParent(_renderer.transform, false);

        Renderer overlay;
        var skinned = _renderer.TryCast<SkinnedMeshRenderer>();
        if (skinned != null)
        {
            var smr = _overlay.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = skinned.sharedMesh;
            // Sharing the bones makes the overlay deform with the body's skeleton. The copied
            // bounds make it cull like the body.
            smr.bones = skinned.bones;
            smr.rootBone = skinned.rootBone;
            smr.localBounds = skinned.localBounds;
            overlay = smr;
        }
        else
        {
            var filter = _overlay.AddComponent<MeshFilter>();
            filter.sharedMesh = _renderer.GetComponent<MeshFilter>().sharedMesh;
            overlay = _overlay.AddComponent<MeshRenderer>();
        }

        // A body that casts shadows one-sided gets an overlay that casts none. This keeps the
        // overlay from doubling the body's shadow.
        overlay.shadowCastingMode = _renderer.shadowCastingMode == ShadowCastingMode.TwoSided
            ? ShadowCastingMode.TwoSided : ShadowCastingMode.Off;
        overlay.receiveShadows = false;
        overlay.sharedMaterials = materials;
        OwnBodyCut.Made(_renderer, overlay);
    }

    private void Clear()
    {
        if (_renderer != null && !_renderer.WasCollected)
        {
            // The lit set is restored even when this wrap never dressed the renderer.
            _renderer.sharedMaterials = _lit;
        }

        if (_overlay != null && !_overlay.WasCollected)
        {
            // The reference is dropped at once, even though Unity destroys the object later, so a
            // following Set builds a fresh overlay.
            Object.Destroy(_overlay);
        }

        _overlay = null;

        // _made holds both the toon copies and their overlay partners. The shared draw-nothing
        // material is never in it and survives.
        foreach (var made in _made)
        {
            if (made != null && !made.WasCollected)
            {
                Object.Destroy(made);
            }
        }

        _made.Clear();
    }

    /// <summary>Leaves the renderer lit and destroys what the wrap made.</summary>
    public void Dispose()
    {
        Clear();
        Lighting = null;
    }
}
