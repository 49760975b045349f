/*
 * Keeps two sets of enemy bodies to outline: timed claims made through Claim, and the enemies the
 * tracker selects under the current scope's style. For each body it records draws of that body's
 * renderers into a mask texture, using a command buffer attached to the game camera. Any change to
 * either set only raises a dirty flag, and the camera's pre-render callback rebuilds the buffer
 * from scratch when that flag is up. Used registers the HUD composite step and the limb hooks
 * once. Prepare builds the material and buffer and installs the callback, and EnsureCamera
 * attaches the buffer. Each body's renderer list is collected lazily and collected again when a
 * hash of its renderer layout changes.
 */
using System;
using System.Collections.Generic;
using Enemies;
using UnityEngine;
using UnityEngine.Rendering;

namespace ForgeVisual;

// Draws enemy outlines: a per-enemy color mask drawn from the enemies' own renderers, laid over
// the game's frame beneath the HUD.
internal static partial class OutlineDraw
{
    /// <summary>
    /// Limit handed to OutlineDrawSet.Collect, together with each renderer's material count, when
    /// choosing which renderers one body keeps.
    /// </summary>
    private const int MaxDraws = 128;
    /// <summary>
    /// After a failed camera lookup, EnsureCamera skips this many calls before looking again,
    /// counted down in _cameraWait.
    /// </summary>
    private const int CameraRecheckFrames = 30;
    /// <summary>
    /// Caps Collect calls for tracked bodies in one Rebuild, and the number of claims RescanClaims
    /// looks at in one call.
    /// </summary>
    private const int CollectsPerFrame = 4;
    /// <summary>
    /// Cut matrices are copied into an array of exactly this length, so a larger count read from
    /// the game's property block is clamped to it.
    /// </summary>
    private const int MaxCuts = 4;
    /// <summary>
    /// Pass indices into the outline material. Draw puts PassSilhouette before PassFill but not
    /// before PassFillXRay, and here PassComposite is only run by DrawOnce.
    /// </summary>
    private const int PassFill = 0;
    private const int PassComposite = 1;
    private const int PassFillXRay = 2;
    private const int PassSilhouette = 3;

    private static int _cameraWait;
    /// <summary>
    /// Last camera pixel height, which feeds the line width. A change raises _dirty so the width is
    /// worked out again.
    /// </summary>
    private static int _pictureHeight;
    private static int _settleFrames;
    /// <summary>
    /// Once set, Off stays true, and Prepare and WarmUp are not tried again.
    /// </summary>
    private static bool _failed;
    /// <summary>
    /// Raised by anything that changes what is drawn, and cleared at the top of Rebuild, so raising
    /// it during Rebuild asks for another rebuild on the next frame.
    /// </summary>
    private static bool _dirty;

    /// <summary>
    /// Makes WarmUp queue its work at most once.
    /// </summary>
    private static bool _warmTried;

    /// <summary>
    /// Tracker slots index _tracked, Claims slots index _claimed and _looks, and Scopes picks the
    /// EnemyOutline whose Style drives tracked drawing.
    /// </summary>
    private static readonly EnemyOutlineTracker Tracker = new();
    private static readonly OutlineClaims Claims = new();
    private static readonly ForgeCore.ScopeSwitches<EnemyOutline> Scopes = new();
    private static Body[] _tracked = new Body[64];
    /// <summary>
    /// Grown in Claim so that it is never shorter than Claims.Capacity. _looks is kept the same
    /// length.
    /// </summary>
    private static Body[] _claimed = new Body[16];
    private static ClaimLook[] _looks = new ClaimLook[16];
    private static int _version = -1;

    private static bool _patched;
    /// <summary>
    /// True only when the last Rebuild found anything to draw. Blank resets it.
    /// </summary>
    private static bool _shown;
    private static float _lineWidth;
    private static IntPtr _hud;

    /// <summary>
    /// The cut ids below name the same properties read from the game's destruction property block
    /// in ReadCuts, so values copied from there are set under the same names.
    /// </summary>
    private static readonly int ColorId = Shader.PropertyToID("_ForgeOutlineColor");
    private static readonly int ParamsId = Shader.PropertyToID("_ForgeOutlineParams");
    private static readonly int CutMtxId = Shader.PropertyToID("_EllipsoidMtx");
    private static readonly int CutInvertsId = Shader.PropertyToID("_EllipsoidInverts");
    private static readonly int CutCountId = Shader.PropertyToID("_EllipsoidCount");

    /// <summary>
    /// Per-enemy cache. It is a struct, so every method takes it by ref in order to write back into
    /// the _tracked or _claimed array.
    /// </summary>
    private struct Body
    {
        public IntPtr Pointer;
        public GameObject Root;
        public EnemyAgent Agent;
        public CullingSystem.C_MovingCuller Culler; // Il2Cpp reference type: empty until first use
        public EnemyAI AI;
        public EnemyLocomotion Locomotion;
        public Transform Transform;
        /// <summary>
        /// Renderers, Objects, Submeshes and Cut are parallel arrays with one entry per kept
        /// renderer, built together by Collect and ReadCuts.
        /// </summary>
        public Renderer[] Renderers;
        public GameObject[] Objects;
        public int[] Submeshes;
        public bool[] Cut;
        public Matrix4x4[] CutMtx;
        public Vector4 CutInverts;
        public int CutCount;
        /// <summary>
        /// Set while a limb is destroyed and cleared in SettleEnded, which forces the renderer list
        /// to be collected again.
        /// </summary>
        public bool LimbHit;
        /// <summary>
        /// The culling result from the last look, so Watch acts only on a change.
        /// </summary>
        public bool Culled;
        public bool Known;
        // The renderer set's shape as of the last look at it.
        public long Layout;
        /// <summary>
        /// Raw renderer count at that look, checked before the signature in Rescan.
        /// </summary>
        public int LayoutCount;
        public ForgeCore.EnemyAlert Seen;
        /// <summary>
        /// Claims are rescanned every WakeScanSeconds until WakeUntil. After that they are
        /// rescanned only while their renderer list is empty.
        /// </summary>
        public float WakeUntil;
        public float NextScan;
    }

    /// <summary>
    /// Color and x-ray choice for one claim slot, kept apart from the Body that a rescan rebuilds.
    /// </summary>
    private struct ClaimLook
    {
        public OutlineColor Color;
        public bool XRay;
    }

    private static RenderTexture _mask;
    private static Camera _camera;
    private static Transform _cameraTransform;
    private static CommandBuffer _buffer;
    private static Material _material;

    /// <summary>
    /// Idempotent, and Claim calls it each time, so the HUD step and the two limb hooks are
    /// registered only once.
    /// </summary>
    internal static void Used()
    {
        if (_patched)
            return;
        _patched = true;

        ForgeCore.Frame.OnHudComposite("EvtaNix.ForgeCore", LayOverStep);

        ForgeCore.GameHooks.EnemyLimbDestroyed.After(
            (Dam_EnemyDamageLimb limb, bool _) => OutlineLimbPatch.Destroyed(limb));
        ForgeCore.GameHooks.EnemyCustomLimbDestroyed.After(
            (Dam_EnemyDamageLimb_Custom limb, bool _) => OutlineLimbPatch.Destroyed(limb));
    }

    /// <summary>
    /// Claims an outline on target, keyed by its EnemyAgent's native pointer when it has one, else
    /// by the GameObject's. The returned handle pairs the slot with that slot's generation.
    /// </summary>
    internal static OutlineHandle Claim(GameObject target, OutlineColor color, int priority,
        float seconds, bool xRay)
    {
        Used();
        EnemyAgent agent = target.GetComponent<EnemyAgent>();
        IntPtr pointer = agent != null ? agent.Pointer : target.Pointer;
        int slot = Claims.Add(pointer.ToInt64(), priority, OutlineRules.Until(Time.time, seconds));
        // A slot indexes the local arrays, so they must cover Claims.Capacity. If Capacity grows
        // to 20 while _claimed holds 16, both grow to Math.Max(20, 32) = 32.
        if (_claimed.Length < Claims.Capacity)
        {
            Array.Resize(ref _claimed, Math.Max(Claims.Capacity, _claimed.Length * 2));
            Array.Resize(ref _looks, _claimed.Length);
        }

        float now = Time.time;
        // A fresh Body replaces whatever a reused slot held before, and its wake window starts
        // now.
        _claimed[slot] = new Body
        {
            Pointer = pointer, Root = target, Agent = agent, Transform = target.transform,
            WakeUntil = now + OutlineRules.WakeSeconds, NextScan = now + OutlineRules.WakeScanSeconds,
        };
        // Collected at once, so the next Rebuild can draw the claim without waiting for pacing.
        Collect(ref _claimed[slot]);
        _looks[slot] = new ClaimLook { Color = color, XRay = xRay };
        _dirty = true;
        return new OutlineHandle(slot, Claims.Generation(slot));
    }

    internal static bool Holds(OutlineHandle handle)
    {
        // A handle whose slot was freed and reused has an older generation, so it no longer holds.
        return Claims.Live(handle.Slot) && Claims.Generation(handle.Slot) == handle.Generation;
    }

    internal static void Release(OutlineHandle handle)
    {
        // A stale or already released handle changes nothing.
        if (!Claims.Remove(handle.Slot, handle.Generation))
            return;
        _claimed[handle.Slot] = default;
        // Clears the recorded draws and raises _dirty, so the next pre-render records the set
        // without this claim.
        Blank();
    }

    internal static bool IsOn(EnemyOutline outline) => Scopes.IsOn(outline);

    internal static void SetActive(EnemyOutline outline, bool on)
    {
        // Only a real change in the active scope makes the buffer rebuild.
        if (Scopes.Set(outline, on))
            _dirty = true;
    }

    internal static void StyleChanged(EnemyOutline outline)
    {
        // Style edits to a scope that is not current do not touch the buffer.
        if (ReferenceEquals(Scopes.Current, outline))
            _dirty = true;
    }

    internal static void Clear()
    {
        Claims.Clear();
        System.Array.Clear(_claimed, 0, _claimed.Length);
        // Stop also clears the tracker's selection and the recorded buffer.
        Stop();
    }

    /// <summary>
    /// After limb damage settles, tracked bodies lose their renderer lists so Rebuild collects them
    /// again under its pacing. Claimed bodies are collected again right away.
    /// </summary>
    private static void SettleEnded()
    {
        for (int slot = 0; slot < Tracker.Capacity; slot++)
        {
            if (Tracker.Used(slot) && _tracked[slot].LimbHit)
            {
                _tracked[slot].LimbHit = false;
                _tracked[slot].Renderers = null;
                _tracked[slot].Submeshes = null;
            }
        }

        for (int slot = 0; slot < Claims.Capacity; slot++)
        {
            if (!Claims.Live(slot) || !_claimed[slot].LimbHit)
                continue;
            _claimed[slot].LimbHit = false;
            Collect(ref _claimed[slot]);
        }
    }

    private static void Drop(int slot)
    {
        _tracked[slot] = default;
        // Stop runs only when the tracker reports that the release changed its selection.
        if (Tracker.Release(slot))
            Stop();
    }

    private static void Stop()
    {
        Blank();
        Tracker.ClearSelection();
    }

    private static void Blank()
    {
        _shown = false;
        _buffer?.Clear();
        _dirty = true;
    }

    private static void ExpireClaims()
    {
        // Returns early when no claim is live.
        if (Claims.Count == 0)
            return;

        // Claims.Expire compares against game time, and a true result means the drawn set changed.
        if (Claims.Expire(ForgeCore.Frame.GameTime))
            Stop();

        for (int slot = 0; slot < Claims.Capacity; slot++)
        {
            if (!Claims.Live(slot))
                continue;
            ref Body claim = ref _claimed[slot];
            // A claim whose root or transform the engine destroyed is removed even before it
            // expires. Each removal stops the current drawing.
            if (!ForgeCore.NativeObjects.Gone(claim.Root) && !ForgeCore.NativeObjects.Gone(claim.Transform))
                continue;
            Claims.Remove(slot, Claims.Generation(slot));
            claim = default;
            Stop();
        }
    }

    // Where an enemy is: the center of its first drawn renderer's bounds, else its transform.
    private static Vector3 BodyPosition(ref Body body)
    {
        // Falls through to the transform when no renderer is both present and drawn, or when the
        // bounds call gives nothing.
        Renderer[] renderers = body.Renderers;
        if (renderers != null)
        {
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (!ForgeCore.NativeObjects.Gone(renderer) && Models.Drawn(renderer) &&
                    ForgeCore.EngineCalls.Bounds(renderer, out Vector3 center, out _))
                    return center;
            }
        }
        return ForgeCore.EngineCalls.Position(body.Transform);
    }

    /// <summary>
    /// Checks culling for every live claim and every selected tracked body, so a change in
    /// visibility triggers a rebuild.
    /// </summary>
    private static void WatchCulling()
    {
        for (int slot = 0; slot < Claims.Capacity; slot++)
        {
            if (Claims.Live(slot))
                Watch(ref _claimed[slot]);
        }

        for (int i = 0; i < Tracker.SelectedCount; i++)
            Watch(ref _tracked[Tracker.SelectedSlot(i)]);
    }

    private static void Watch(ref Body body)
    {
        bool culled = IsCulled(ref body);
        // Only a change between shown and hidden raises _dirty.
        if (culled == body.Culled)
            return;
        body.Culled = culled;

        // A body coming back into view is collected again only if it had been collected before.
        // Uncollected bodies are left to Rebuild's lazy collection.
        if (!culled && body.Renderers != null)
            Collect(ref body);

        _dirty = true;
    }

    /// <summary>
    /// Rescans at most CollectsPerFrame claims per call, skipping claims that are dead, not yet
    /// collected, or not yet due.
    /// </summary>
    private static void RescanClaims(float now)
    {
        int looked = 0;
        for (int slot = 0;
             slot < Claims.Capacity && looked < CollectsPerFrame;
             slot++)
        {
            if (!Claims.Live(slot) || _claimed[slot].Renderers == null || now < _claimed[slot].NextScan)
                continue;

            // Past the wake window, a claim with renderers is left alone. For example, with now =
            // 5, WakeUntil = 3 and two renderers it is skipped, but with zero renderers it is
            // still rescanned.
            if (now >= _claimed[slot].WakeUntil && _claimed[slot].Renderers.Length > 0)
                continue;
            looked++;
            ref Body body = ref _claimed[slot];
            body.NextScan = now + OutlineRules.WakeScanSeconds;
            if (Rescan(ref body))
                _dirty = true;
        }
    }

    private static bool Rescan(ref Body body)
    {
        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<Renderer> all =
            body.Root.GetComponentsInChildren<Renderer>(false);
        // Count and signature both unchanged means the kept list stays valid, and no rebuild is
        // asked for.
        if (all.Length == body.LayoutCount && Signature(all) == body.Layout)
            return false;

        Collect(ref body, all);
        return true;
    }

    /// <summary>
    /// Folds every renderer, in order, into one 64-bit value by XOR then multiply, using unchecked
    /// overflow. Reordering the renderers also changes the result.
    /// </summary>
    private static long Signature(in Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<Renderer> all)
    {
        long signature = unchecked((long)0xcbf29ce484222325);
        for (int i = 0; i < all.Length; i++)
        {
            Renderer renderer = all[i];
            // Every render flag the collected set depends on - a renderer whose flag flips changes
            // what is drawn without a renderer being added or removed, and without changing the
            // count.
            long step = renderer.Pointer.ToInt64() * 4 + (Models.Drawn(renderer) ? 1 : 0)
                + (renderer.shadowCastingMode == ShadowCastingMode.ShadowsOnly ? 2 : 0);
            // Each step is the pointer times 4, plus 1 when drawn, plus 2 when shadow-only, so
            // either flag flipping changes the step.
            signature = (signature ^ step) * 1099511628211;
        }
        return signature;
    }

    private static bool IsCulled(ref Body body)
    {
        // A claim on an object with no live agent is never treated as culled.
        if (ForgeCore.NativeObjects.Gone(body.Agent))
            return false;

        // The culler is fetched from the agent on first use and cached in the body.
        CullingSystem.C_MovingCuller culler = body.Culler ??= body.Agent.MovingCuller;
        return culler != null && !culler.IsShown;
    }

    // Nothing selected means nothing to draw.
    private static bool Off()
    {
        // Checked in BeforeRender: a failed setup, nothing scoped or claimed, the outline setting
        // off, or the HUD focus away all skip the rebuild.
        return _failed
            || (Scopes.Current == null && Claims.Count == 0)
            || !Plugin.Outlines.Value
            || ForgeUI.HudFocus.Away;
    }

    private static void LayOverStep(UI_Apply hud, RenderTexture frame)
    {
        // An exception is logged once and not rethrown, so the HUD composite step carries on.
        try
        {
            LayOver(hud.Pointer, frame);
        }
        catch (Exception e)
        {
            Plugin.Logger.ErrorOnce("visual-outline-could-not-be-laid-over",
                $"The outline could not be laid over the frame: {e}");
        }
    }

    // The camera carrying the game's main rendering, found once and retried on a cadence
    // until found.
    private static bool EnsureCamera()
    {
        // Both the camera and its transform must still be alive to reuse them.
        if (!ForgeCore.NativeObjects.Gone(_camera) && !ForgeCore.NativeObjects.Gone(_cameraTransform))
            return true;
        // A handle the engine destroyed is not null.
        if (_camera is not null)
        {
            // Losing the camera also drops the tracker's selection.
            _camera = null;
            _cameraTransform = null;
            Tracker.ClearSelection();
        }
        // Counts down one call at a time. The countdown is reset after every lookup, so a failed
        // lookup is tried again 30 calls later.
        if (_cameraWait-- > 0)
            return false;
        _cameraWait = CameraRecheckFrames;

        Camera camera = ClusteredRendering.Current == null ? null : ClusteredRendering.Current.m_camera;
        if (camera == null)
            return false;

        // Prepare must run first, because it creates the buffer attached below.
        if (_material == null && !Prepare())
            return false;

        var hud = camera.GetComponent<UI_Apply>();
        if (hud == null)
        {
            // Without UI_Apply there is nowhere to lay the mask, so outlines are switched off for
            // good.
            _failed = true;
            Plugin.Logger.ErrorOnce("visual-outlines-are-off-games-camera",
                "Outlines are off: the game's camera has no UI_Apply to lay the line under its HUD.");
            return false;
        }

        // The frame is laid in by the seam registered in Used.
        _hud = hud.Pointer;
        // The buffer runs after the forward transparent pass of this camera.
        camera.AddCommandBuffer(CameraEvent.AfterForwardAlpha, _buffer);
        _camera = camera;
        _cameraTransform = camera.transform;
        _dirty = true;
        return true;
    }

    private static void WarmUp()
    {
        // Runs only once the game has landed, with the patch applied, outlines on and nothing
        // built yet.
        if (_material != null || _failed || _warmTried || !_patched
            || !Plugin.Outlines.Value || !ForgeCore.GameEventSources.Landed)
            return;
        _warmTried = true;

        // The first item builds the material and a mask at screen size. The second draws every
        // pass once, and only if that mask exists.
        ForgeCore.LandingWork.Add("EvtaNix.ForgeCore", "outline-build", () =>
        {
            if (!_failed && (_material != null || Prepare()))
                Mask(Screen.width, Screen.height);
        });
        ForgeCore.LandingWork.Add("EvtaNix.ForgeCore", "outline-draw", () =>
        {
            if (!_failed && _material != null && !ForgeCore.NativeObjects.Gone(_mask))
                DrawOnce();
        });
    }

    // Runs every pass once into a throwaway 16x16 target, so the first outlined frame does not
    // compile them itself.
    private static void DrawOnce()
    {
        // The temporary target is released in finally even when a pass throws.
        RenderTexture target = RenderTexture.GetTemporary(16, 16, 0,
            RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear);
        try
        {
            Graphics.Blit(Texture2D.blackTexture, target, _material, PassFill);
            Graphics.Blit(Texture2D.blackTexture, target, _material, PassFillXRay);
            Graphics.Blit(Texture2D.blackTexture, target, _material, PassSilhouette);
            Graphics.Blit(_mask, target, _material, PassComposite);
        }
        catch (Exception e)
        {
            Plugin.Logger.ErrorOnce("visual-outline-passes-could-not-be-drawn",
                $"Outline passes could not be drawn ahead of use (the first outlined frame pays for it): {e}");
        }
        finally
        {
            RenderTexture.ReleaseTemporary(target);
        }
    }

    private static bool Prepare()
    {
        try
        {
            if (!ForgeCore.EngineCalls.Prepare(out string missing))
                throw new InvalidOperationException($"an engine call is missing ({missing})");
            // A missing bounds call is logged but not fatal, because BodyPosition falls back to
            // the transform.
            if (!ForgeCore.EngineCalls.HasBounds)
                Plugin.Logger.ErrorOnce("visual-renderer-bounds-call-missing-so-outline",
                    "The renderer bounds call is missing, so an outline follows the enemy's agent instead of its drawn body during wake-up and climb-out animations.");

            _material = new(Shaders.Outline
                ?? throw new InvalidOperationException("the outline shader is not loaded"))
            {
                hideFlags = HideFlags.HideAndDontSave,
            };
            _buffer = new CommandBuffer { name = "ForgeVisual outline" };
            // Combined with any existing pre-render delegate rather than replacing it, so other
            // listeners still run.
            Camera.onPreRender =
                Camera.onPreRender == null
                    ? (Camera.CameraCallback)(Action<Camera>)BeforeRender
                    : Il2CppSystem.Delegate.Combine(Camera.onPreRender,
                        (Camera.CameraCallback)(Action<Camera>)BeforeRender).Cast<Camera.CameraCallback>();
            return true;
        }
        catch (Exception e)
        {
            // Any failure here turns outlines off for the session.
            _failed = true;
            Plugin.Logger.ErrorOnce("visual-outlines-are-off",
                $"Outlines are off: {e}.");
            return false;
        }
    }

    /// <summary>
    /// Records the whole buffer again: the mask is cleared, the claims are drawn, then the tracked
    /// bodies, and the camera target is restored at the end.
    /// </summary>
    private static void Rebuild(EnemyOutlineStyle style)
    {
        _dirty = false;
        CommandBuffer buffer = _buffer;
        buffer.Clear();
        _shown = false;

        if (Tracker.SelectedCount == 0 && Claims.Count == 0)
            return;
        _shown = true;

        RenderTexture mask = Mask();
        // Color goes to the mask while the currently active buffer stays bound for depth. The
        // clear that follows wipes color only.
        buffer.SetRenderTarget(mask, BuiltinRenderTextureType.CurrentActive);
        buffer.ClearRenderTarget(false, true, Color.clear);

        float pixels = OutlineRules.PixelWidth(style?.Width ?? OutlineRules.DefaultWidth,
            _pictureHeight);
        _lineWidth = pixels;

        if (Claims.Count > 0)
        {
            // Claims are drawn with the Unlimited range value and a tiny fade distance, unlike the
            // style's range used below.
            buffer.SetGlobalVector(ParamsId, new Vector4(pixels, OutlineRules.Unlimited, 0.001f, 0));
            for (int slot = 0; slot < Claims.Capacity; slot++)
            {
                // Only the winning slot for each enemy key draws, so two claims on one enemy give
                // one outline.
                if (!Claims.Live(slot) || Claims.Winner(Claims.Key(slot)) != slot)
                    continue;

                // A style that out-ranks the claim and already outlines the same enemy draws it.
                if (style != null && Claims.Priority(slot) < style.Priority &&
                    AutomaticHolds(_claimed[slot].Pointer))
                    continue;
                // A claim of lower priority than the style gives way when the tracker already
                // draws that enemy. Otherwise it draws with its own color and pass.
                Draw(buffer, ref _claimed[slot], _looks[slot].Color,
                    _looks[slot].XRay ? PassFillXRay : PassFill);
            }
        }

        if (style != null && Tracker.SelectedCount > 0)
        {
            // Fade distance is kept at 1e-3 or more, so the value passed to the shader is never
            // zero.
            buffer.SetGlobalVector(ParamsId, new Vector4(pixels, style.Range,
                Math.Max(style.FadeDistance, 1e-3f), 0));

            // Collects are paced per rebuild; a body left over makes the next frame rebuild.
            int collects = 0;
            for (int i = 0; i < Tracker.SelectedCount; i++)
            {
                ref Body body = ref _tracked[Tracker.SelectedSlot(i)];
                // Tracked enemies that a claim outranks are left to that claim.
                if (Claims.Count > 0 && Claims.Overrides(body.Pointer.ToInt64(), style.Priority))
                    continue;
                if (body.Renderers == null)
                {
                    // With six uncollected bodies, four are collected and two are skipped this
                    // time. _dirty stays raised, so the next pre-render collects them.
                    if (collects == CollectsPerFrame) { _dirty = true; continue; }
                    collects++;
                    Collect(ref body);
                }
                Draw(buffer, ref body, style.ColorOf(Tracker.SelectedState(i)),
                    style.XRay ? PassFillXRay : PassFill);
            }
        }
        buffer.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
    }

    private static bool AutomaticHolds(System.IntPtr pointer)
    {
        for (int i = 0; i < Tracker.SelectedCount; i++)
        {
            if (_tracked[Tracker.SelectedSlot(i)].Pointer == pointer)
                return true;
        }
        return false;
    }

    // One body: each renderer over its own submeshes, with the cut count rewritten whenever a
    // renderer's count changes.
    private static void Draw(CommandBuffer buffer, ref Body body, OutlineColor color, int pass)
    {
        // Off-screen enemies are not drawn into the mask at all.
        body.Culled = IsCulled(ref body);
        if (body.Culled)
            return;

        // The mask is linear, so the gamma color is converted channel by channel while alpha
        // passes through.
        buffer.SetGlobalVector(ColorId, new Vector4(
            Mathf.GammaToLinearSpace(color.R),
            Mathf.GammaToLinearSpace(color.G),
            Mathf.GammaToLinearSpace(color.B),
            color.A));

        // Cut globals are set only for bodies with cuts. Each renderer's cut count decides whether
        // the shader uses them.
        if (body.CutCount > 0)
        {
            buffer.SetGlobalMatrixArray(CutMtxId, body.CutMtx);
            buffer.SetGlobalVector(CutInvertsId, body.CutInverts);
        }

        Renderer[] renderers = body.Renderers;
        if (renderers == null)
            return;
        // A value of -1 forces the first renderer to set the count. After that it is set again
        // only when it differs.
        int cutSetting = -1;
        for (int i = 0; i < renderers.Length; i++)
        {
            Renderer renderer = renderers[i];
            // Renderers that are destroyed, not drawn, or on an inactive object are skipped for
            // this rebuild only.
            if (ForgeCore.NativeObjects.Gone(renderer) || !Models.Drawn(renderer)
                || !body.Objects[i].activeInHierarchy)
                continue;

            int cuts = body.Cut[i] ? body.CutCount : 0;
            if (cuts != cutSetting)
            {
                cutSetting = cuts;
                buffer.SetGlobalFloat(CutCountId, cuts);
            }
            // One draw per material slot. PassFill is preceded by a silhouette draw of the same
            // submesh, and x-ray is not.
            for (int sub = 0; sub < body.Submeshes[i]; sub++)
            {
                if (pass == PassFill)
                    buffer.DrawRenderer(renderer, _material, sub, PassSilhouette);
                buffer.DrawRenderer(renderer, _material, sub, pass);
            }
        }
    }

    private static void BeforeRender(Camera camera)
    {
        // The callback fires for every camera, so only the attached one is handled.
        if (camera != _camera || Off())
            return;

        PictureSize(camera);
        if (_dirty)
            Rebuild(Scopes.Current?.Style);
    }

    private static void PictureSize(Camera camera)
    {
        int height = ForgeCore.EngineCalls.PixelHeight(camera);
        // A height change makes the width out of date, so the next step rebuilds.
        if (height != _pictureHeight)
        {
            _pictureHeight = height;
            _dirty = true;
        }
    }

    // The mask is laid at the picture's own size - the composite lands 1:1, so a mask of another
    // size would scale the line.
    private static RenderTexture Mask() =>
        Mask(_camera.pixelWidth, _camera.pixelHeight);

    /// <summary>
    /// The existing mask is reused at the same size. Otherwise the old one is released and
    /// destroyed before a point-filtered half-float mask with no depth is made.
    /// </summary>
    private static RenderTexture Mask(int width, int height)
    {
        if (!ForgeCore.NativeObjects.Gone(_mask) && _mask.width == width && _mask.height == height)
            return _mask;

        if (!ForgeCore.NativeObjects.Gone(_mask))
        {
            _mask.Release();
            UnityEngine.Object.Destroy(_mask);
        }
        _mask = new RenderTexture(width, height, 0, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear)
        {
            name = "ForgeVisual outline mask",
            hideFlags = HideFlags.HideAndDontSave,
            filterMode = FilterMode.Point,
        };
        _mask.Create();
        return _mask;
    }

    // The bodies of one enemy: every active renderer of it that has mesh data.
    private static void Collect(ref Body body)
    {
        Collect(ref body, body.Root.GetComponentsInChildren<Renderer>(false));
    }

    private static void Collect(ref Body body, in Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<Renderer> all)
    {
        // The signature and count are taken from the unfiltered set, matching what Rescan compares
        // against.
        body.Layout = Signature(all);
        body.LayoutCount = all.Length;
        var candidates = new List<Renderer>();
        foreach (Renderer renderer in all)
        {
            bool skinned = renderer.TryCast<SkinnedMeshRenderer>() != null;
            bool plain = renderer.TryCast<MeshRenderer>() != null;
            if (!skinned && !plain)
                continue;
            // Shadow-only renderers are skipped, as are renderers with no opaque material.
            if (renderer.shadowCastingMode == ShadowCastingMode.ShadowsOnly)
                continue; // shadow-only renderers
            if (!Solid(renderer))
                continue;
            candidates.Add(renderer);
        }
        // Largest first.
        var sizes = new float[candidates.Count];
        // Negated squared sizes sort ascending into largest-first order. For sizes 4 and 9 the
        // keys -9 and -4 put the larger renderer first.
        for (int i = 0; i < sizes.Length; i++)
            sizes[i] = -candidates[i].bounds.size.sqrMagnitude;
        Renderer[] ordered = candidates.ToArray();
        Array.Sort(sizes, ordered);

        var kept = new List<Renderer>();
        // Keeps renderers that are still alive, drawn and have materials, costed by material
        // count, up to MaxDraws.
        OutlineDrawSet.Collect(ordered,
            r => !ForgeCore.NativeObjects.Gone(r) && Models.Drawn(r) && r.sharedMaterials.Length > 0,
            r => r.sharedMaterials.Length,
            MaxDraws, kept);

        var submeshes = new int[kept.Count];
        var objects = new GameObject[kept.Count];
        for (int i = 0; i < submeshes.Length; i++)
        {
            // The material count doubles as the submesh count that Draw loops over.
            submeshes[i] = kept[i].sharedMaterials.Length;
            objects[i] = kept[i].gameObject;
        }

        body.Renderers = kept.ToArray();
        body.Submeshes = submeshes;
        body.Objects = objects;
        // Cut flags must be rebuilt with every new renderer list, since they are indexed alike.
        ReadCuts(ref body);
    }

    // Does it cover anything - at least one material in the opaque geometry range?
    private static bool Solid(Renderer renderer)
    {
        // Null materials do not count. A renderer with only transparent or later queues is not
        // solid.
        foreach (Material material in renderer.sharedMaterials)
            if (material != null && material.renderQueue <= 2500) // the game's own RenderQueue.Geometry bound
                return true;
        return false;
    }

    // Which of the body's renderers the game's character destruction cuts, and the cut shapes
    // it currently holds.
    private static void ReadCuts(ref Body body)
    {
        // Cuts are reset first, so a body without an agent or destruction data draws uncut.
        body.CutCount = 0;
        body.CutMtx = null;
        Renderer[] renderers = body.Renderers;
        body.Cut = new bool[renderers.Length];
        if (body.Agent == null)
            return;

        CharacterDestruction.CD_CharacterDestruction destruction =
            body.Agent.GetComponentInChildren<CharacterDestruction.CD_CharacterDestruction>();
        MaterialPropertyBlock block = destruction == null ? null : destruction.m_propertyBlock;
        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Renderer> cutRenderers =
            destruction == null ? null : destruction.m_renderers;
        if (block is null || cutRenderers is null)
            return;

        for (int i = 0; i < renderers.Length; i++)
        {
            for (int j = 0; j < cutRenderers.Length; j++)
            {
                // Renderers are matched to the destruction's list by native pointer.
                if (cutRenderers[j] != null && cutRenderers[j].Pointer == renderers[i].Pointer)
                {
                    body.Cut[i] = true;
                    break;
                }
            }
        }

        // The count stored as a float is clamped to MaxCuts, so a stored 6 becomes 4.
        int count = Math.Min((int)block.GetFloat(CutCountId), MaxCuts);
        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Matrix4x4> matrices =
            count > 0 ? block.GetMatrixArray(CutMtxId) : null;
        // When the matrix array is shorter than the count, no cuts are kept, and CutCount stays at
        // 0.
        if (matrices is null || matrices.Length < count)
            return;

        // Copied into a fresh array of MaxCuts length, so every body sets a matrix array of the
        // same size.
        var cutMtx = new Matrix4x4[MaxCuts];
        for (int i = 0; i < count; i++)
            cutMtx[i] = matrices[i];
        body.CutMtx = cutMtx;
        body.CutInverts = block.GetVector(CutInvertsId);
        body.CutCount = count;
    }
}
