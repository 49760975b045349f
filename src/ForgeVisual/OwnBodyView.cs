/*
 * Makes the local player's own body render, then puts everything back. The constructor records
 * each touched renderer's shadow mode, layer, held-off flag and enabled state. It also records
 * each activated head or arm object's active flag, the animator root's local position and root
 * motion, and the body scale. It then changes them all, and Dispose restores them from those
 * records. With HeadAndArms on, it opens a whole-body view through OwnBodyCut.ShowWhole(true),
 * which Dispose closes with ShowWhole(false), so the two calls must stay paired.
 */
using System;
using System.Collections.Generic;
using Agents;
using ForgeCore;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Player;
using UnityEngine;
using UnityEngine.Rendering;

namespace ForgeVisual;

public sealed class OwnBodyOptions
{
    public bool HeadAndArms { get; set; } = true;
    public Camera Camera { get; set; }
    public IReadOnlyList<string> Skip { get; set; }
    public bool KeepHead { get; set; }
}

public sealed class OwnBodyView : IDisposable
{
    private const string RigEffect = "FX_";

    /// <summary>
    /// Holds one entry per drawn renderer, with the original state that Dispose restores.
    /// </summary>
    private readonly List<(Renderer r, ShadowCastingMode shadow, int layer, bool held, bool shown)> _drawn = new();
    private readonly List<(GameObject g, bool active)> _parts = new();
    private readonly List<Renderer> _first = new();
    private readonly Transform _body;
    private readonly Vector3 _bodyScale;
    private readonly Animator _animator;
    private readonly Transform _root;
    private readonly Vector3 _rootAt;
    private readonly bool _rootMotion;
    private bool _showing;
    private bool _whole;

    internal OwnBodyView(PlayerAgent agent, OwnBodyOptions options)
    {
        PlayerSyncModelData model = agent.PlayerSyncModel;
        // Without a live camera every layer counts as rendered, so no renderer has its layer
        // moved.
        int mask = options.Camera != null && !options.Camera.WasCollected ? options.Camera.cullingMask : ~0;

        if (model != null)
        {
            HashSet<nint> head = new();
            Il2CppReferenceArray<GameObject> heads = model.m_gfxHead;
            if (heads != null)
                foreach (GameObject g in heads)
                {
                    if (g == null) continue;
                    // With KeepHead set, head renderers are left out of Draw and head objects are
                    // not activated, so they keep their current state.
                    if (options.KeepHead)
                    {
                        foreach (Renderer r in g.GetComponentsInChildren<Renderer>(true)) head.Add(r.Pointer);
                        continue;
                    }
                    if (options.HeadAndArms) Part(g);
                }
            if (options.HeadAndArms && model.m_gfxArms != null)
                foreach (GameObject g in model.m_gfxArms) if (g != null) Part(g);
            foreach (Renderer r in model.GetComponentsInChildren<Renderer>(true))
                if (!head.Contains(r.Pointer)) Draw(r, options, mask);
        }

        Animator animator = agent.AnimatorBody;
        Transform root = animator != null ? animator.transform : null;
        // Renderers under the animator are scanned only when that hierarchy is not already covered
        // by the model scan above.
        if (root != null && (model == null || !root.IsChildOf(model.transform)))
            foreach (Renderer r in animator.GetComponentsInChildren<Renderer>(true))
                if (PlayerLooks.Worn(r.transform)) Draw(r, options, mask);

        if (root != null)
        {
            _animator = animator;
            _root = root;
            _rootAt = root.localPosition;
            _rootMotion = animator.applyRootMotion;
            // Root motion is switched off before the root is moved to the agent's height, and
            // Dispose restores both.
            animator.applyRootMotion = false;
            Vector3 at = root.position;
            at.y = agent.Position.y;
            root.position = at;
        }

        // Renderers that this call collects into _first are released by HeldOff.ReleaseAll in
        // Dispose.
        HeldOff.HoldAll(agent.FPItemHolder, _first, false);

        _whole = options.HeadAndArms;
        if (_whole) OwnBodyCut.ShowWhole(true);

        if (options.HeadAndArms && root != null) { _body = root; _bodyScale = _body.localScale; _body.localScale = Vector3.one; }

        _showing = true;
    }

    private void Draw(Renderer r, OwnBodyOptions options, int mask)
    {
        string name = r.name;
        // A renderer is skipped when any Skip entry appears in its name, ignoring case, or when
        // its name starts with FX_.
        if (Skipped(name, options.Skip) || name.StartsWith(RigEffect, StringComparison.Ordinal)) return;
        GameObject go = r.gameObject;
        int layer = go.layer;
        _drawn.Add((r, r.shadowCastingMode, layer, HeldOff.IsOff(r), r.enabled));
        r.shadowCastingMode = ShadowCastingMode.On;
        HeldOff.SetUnder(r, false);
        r.enabled = true;
        // Example: a renderer on layer 9, with bit 9 clear in the camera mask, is moved to layer
        // 0, and Dispose puts it back on layer 9.
        if ((mask & (1 << layer)) == 0) go.layer = 0;
    }

    private void Part(GameObject part)
    {
        _parts.Add((part, part.activeSelf));
        part.SetActive(true);
    }

    private static bool Skipped(string name, IReadOnlyList<string> skip)
    {
        if (skip == null) return false;
        foreach (string s in skip)
            if (name.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0) return true;
        return false;
    }

    public void Dispose()
    {
        // The _showing flag makes the restore run only once.
        if (!_showing) return;
        _showing = false;
        if (_body != null && !_body.WasCollected) _body.localScale = _bodyScale;
        if (_root != null && !_root.WasCollected) _root.localPosition = _rootAt;
        if (_animator != null && !_animator.WasCollected) _animator.applyRootMotion = _rootMotion;
        foreach (var (r, shadow, layer, held, shown) in _drawn)
        {
            if (r == null || r.WasCollected) continue;
            r.shadowCastingMode = shadow;
            r.gameObject.layer = layer;
            HeldOff.SetUnder(r, held);
            r.enabled = shown;
        }
        foreach (var (g, active) in _parts)
            if (g != null && !g.WasCollected) g.SetActive(active);
        HeldOff.ReleaseAll(_first);
        if (_whole) OwnBodyCut.ShowWhole(false);
    }
}
