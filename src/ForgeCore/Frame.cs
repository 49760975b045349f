using System;
using GTFO.API;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.Rendering;

namespace ForgeCore;

/// <summary>
/// Per-frame state and drivers.
/// </summary>
public static class Frame
{
    /// <summary>
    /// <see cref="Time.unscaledTime"/>: seconds since startup, unaffected by pausing or
    /// slow motion.
    /// </summary>
    public static float UnscaledTime { get; private set; }

    /// <summary>Seconds the last frame covered, unaffected by pausing or slow motion.</summary>
    public static float UnscaledDeltaTime { get; private set; }

    /// <summary>
    /// <see cref="Time.time"/> at the last sample.
    /// </summary>
    public static float GameTime { get; private set; }

    /// <summary>Seconds the last frame covered, counted in game time.</summary>
    public static float DeltaTime { get; private set; }

    /// <summary>The screen's width in pixels at the last sample.</summary>
    public static int ScreenWidth { get; private set; }

    /// <summary>The screen's height in pixels at the last sample.</summary>
    public static int ScreenHeight { get; private set; }

    /// <summary>The game's frame number at the last sample.</summary>
    public static int Count { get; private set; }

    /// <summary>The game's focus state.</summary>
    /// <remarks>Read once per frame and held, not read per call.</remarks>
    public static eFocusState Focus {
        // The focus state is read at most once per frame number. A failed read still marks the
        // frame as read, so it is not retried until the next frame, and the last good value is
        // returned meanwhile.
        get {
            var frame = UnityEngine.Time.frameCount;
            if (frame != _focusFrame) {
                _focusFrame = frame;
                try {
                    _focus = FocusStateManager.CurrentState;
                } catch (Exception error) {
                    // Only the first failure is logged. Later failures keep the held value without
                    // a message.
                    if (!_focusFailed) {
                        _focusFailed = true;
                        Plugin.Logger.ErrorOnce("core-reading-focus-state-failed", "Reading the game's focus state failed: " + error);
                    }
                }
            }
            return _focus;
        }
    }

    /// <summary>
    /// Unity frame numbers are never negative, so starting at -1 makes the first read always ask
    /// the game.
    /// </summary>
    private static int _focusFrame = -1;
    private static eFocusState _focus;
    private static bool _focusFailed;

    /// <summary>
    /// Takes the sample.
    /// </summary>
    internal static void Stamp()
    {
        // All fields are taken together, so values read between two stamps describe the same
        // frame. Count matches the frame number that Focus caches against.
        UnscaledTime = UnityEngine.Time.unscaledTime;
        UnscaledDeltaTime = UnityEngine.Time.unscaledDeltaTime;
        GameTime = UnityEngine.Time.time;
        DeltaTime = UnityEngine.Time.deltaTime;
        ScreenWidth = UnityEngine.Screen.width;
        ScreenHeight = UnityEngine.Screen.height;
        Count = UnityEngine.Time.frameCount;
    }

    /// <summary>Runs <paramref name="callback"/> on every fixed update.</summary>
    public static void OnFixedUpdate(string modId, Action callback) => FixedUpdates.Add(modId, callback);

    /// <summary>Runs <paramref name="callback"/> on every update.</summary>
    public static void OnUpdate(string modId, Action callback) => Updates.Add(modId, callback);

    /// <summary>Runs <paramref name="callback"/> on every late update.</summary>
    public static void OnLateUpdate(string modId, Action callback) => LateUpdates.Add(modId, callback);

    /// <summary>Runs <paramref name="callback"/> when the game quits.</summary>
    public static void OnQuit(string modId, Action callback) => Quits.Add(modId, callback);

    /// <summary>
    /// Just before the engine culls a camera. The callback gets the camera being culled,
    /// since the engine raises this for every camera. Disposing the handle removes the callback.
    /// </summary>
    public static IDisposable OnPreCull(string modId, Action<Camera> callback) => PreCull.Add(modId, callback);

    /// <summary>
    /// Adds a step to the game's HUD composite; <paramref name="step"/> gets the HUD
    /// and a render texture. Disposing the handle removes the step.
    /// </summary>
    public static IDisposable OnHudComposite(string modId, Action<UI_Apply, RenderTexture> step) =>
        HudComposite.AddStep(modId, step);

    /// <summary>
    /// Puts <paramref name="standIn"/> in place of the game's <paramref name="original"/> HUD
    /// composite, with <paramref name="frame"/> supplying its render texture. Disposing the
    /// handle removes the stand-in.
    /// </summary>
    public static IDisposable StandInForHud(string modId, UI_Apply original, UI_Apply standIn,
        Func<RenderTexture> frame) => HudComposite.AddStandIn(modId, original, standIn, frame);

    internal static readonly FrameBook Updates = new FrameBook("update");
    internal static readonly FrameBook LateUpdates = new FrameBook("late update");
    internal static readonly FrameBook FixedUpdates = new FrameBook("fixed update");
    internal static readonly FrameBook Quits = new FrameBook("quit");

    /// <summary>
    /// The patch is installed on the first registration of either kind and never removed. Disposing
    /// an entry only flags it.
    /// </summary>
    internal static class HudComposite
    {
        private static bool _patched;
        private static readonly System.Collections.Generic.List<Entry> Steps = new System.Collections.Generic.List<Entry>();
        private static readonly System.Collections.Generic.List<Entry> StandIns = new System.Collections.Generic.List<Entry>();

        internal static IDisposable AddStep(string modId, Action<UI_Apply, RenderTexture> step)
        {
            if (step == null) throw new ArgumentNullException(nameof(step));
            return Add(Steps, new Entry(Named(modId)) { Step = step });
        }

        internal static IDisposable AddStandIn(string modId, UI_Apply original, UI_Apply standIn, Func<RenderTexture> frame)
        {
            if (original == null) throw new ArgumentNullException(nameof(original));
            if (standIn == null) throw new ArgumentNullException(nameof(standIn));
            if (frame == null) throw new ArgumentNullException(nameof(frame));
            return Add(StandIns, new Entry(Named(modId)) { Original = original, StandIn = standIn, Frame = frame });
        }

        private static string Named(string modId)
        {
            // Null, empty and whitespace-only ids are all rejected before anything is registered.
            if (string.IsNullOrWhiteSpace(modId)) throw new ArgumentException("Name the mod (its plugin GUID).", nameof(modId));
            return modId;
        }

        private static IDisposable Add(System.Collections.Generic.List<Entry> list, Entry entry)
        {
            // Flagged entries are swept only here, on the next registration to the same list.
            // Until then they stay in it with Ended set.
            list.RemoveAll(ended => ended.Ended);
            list.Add(entry);
            if (!_patched) {
                _patched = true;
                Patches.Lazy("EvtaNix.ForgeCore", harmony => harmony.PatchAll(typeof(HudCompositePatch))).Ensure();
            }
            return entry;
        }

        /// <summary>
        /// Runs the registered work on one HUD composite: a stand-in registered for <paramref name="hud"/> composites
        /// in its place over its own frame, and returns false so the game's composite is skipped; otherwise every
        /// step gets the HUD and the frame it is about to composite.
        /// </summary>
        internal static bool Composite(UI_Apply hud, RenderTexture source, RenderTexture destination)
        {
            // Indexed, so an entry registered by a step runs from the next composite on.
            for (int i = 0, n = StandIns.Count; i < n; i++) {
                var entry = StandIns[i];
                if (entry.Ended || !NativeObjects.Same(entry.Original, hud)) continue;
                try {
                    entry.StandIn.OnRenderImage(entry.Frame(), destination);
                    return false;
                } catch (Exception error) {
                    // A failing stand-in leaves the game's own composite to run.
                    Report(entry, error);
                }
            }
            for (int i = 0, n = Steps.Count; i < n; i++) {
                var entry = Steps[i];
                if (entry.Ended) continue;
                try {
                    entry.Step(hud, source);
                } catch (Exception error) {
                    Report(entry, error);
                }
            }
            return true;
        }

        private static void Report(Entry entry, Exception error)
        {
            // Each entry logs at most one failure. Later failures of the same entry pass silently.
            if (entry.Reported) return;
            entry.Reported = true;
            Log.For(entry.ModId).ErrorOnce("core-callback-failed", $"{entry.ModId} HUD composite " +
                (entry.Step != null ? "step" : "stand-in") + " failed: " + error);
        }

        private sealed class Entry : IDisposable
        {
            internal readonly string ModId;
            internal Action<UI_Apply, RenderTexture> Step;
            internal UI_Apply Original;
            internal UI_Apply StandIn;
            internal Func<RenderTexture> Frame;
            internal bool Ended;
            internal bool Reported;
            internal Entry(string modId) { ModId = modId; }
            /// <summary>
            /// Repeated disposal only sets the flag again.
            /// </summary>
            public void Dispose() => Ended = true;
        }
    }

    /// <summary>The patch on the game's HUD composite, installed on first registration.</summary>
    [HarmonyLib.HarmonyPatch(typeof(UI_Apply), nameof(UI_Apply.OnRenderImage))]
    private static class HudCompositePatch
    {
        /// <summary>
        /// Both offsets are resolved once, when the patch class is first initialized.
        /// </summary>
        private static readonly int MaterialField = NativeObjects.FieldOffset<UI_Apply>(nameof(UI_Apply.m_UIBlitterMaterial_Instance));
        private static readonly int NativeField = NativeObjects.FieldOffset<UnityEngine.Object>(nameof(UnityEngine.Object.m_CachedPtr));
        private static bool _reported;

        [HarmonyLib.HarmonyPrefix]
        private static bool Prefix(UI_Apply __instance, RenderTexture source, RenderTexture destination)
        {
            try {
                return HudComposite.Composite(__instance, source, destination);
            } catch (Exception error) {
                // The game's composite runs whatever failed here; the failure is logged once.
                if (!_reported) {
                    _reported = true;
                    Plugin.Logger.ErrorOnce("core-hud-composite-failed", "The HUD composite hooks failed: " + error);
                }
                return true;
            }
        }
    }

    /// <summary>The engine's pre-cull callback, bound while any entry is registered and
    /// unbound once none is left.</summary>
    private static class PreCull
    {
        private static readonly System.Collections.Generic.List<Entry> Entries = new System.Collections.Generic.List<Entry>();
        private static Camera.CameraCallback _native;
        private static bool _running;

        internal static IDisposable Add(string modId, Action<Camera> callback)
        {
            if (string.IsNullOrWhiteSpace(modId)) throw new ArgumentException("Name the mod (its plugin GUID).", nameof(modId));
            if (callback == null) throw new ArgumentNullException(nameof(callback));
            var entry = new Entry(modId, callback);
            Entries.Add(entry);
            // One native delegate serves every entry. It is combined with any existing onPreCull
            // rather than replacing it, so other listeners keep running.
            if (_native == null) {
                // The converted delegate is held in _native so that the same instance can later be
                // passed to Delegate.Remove.
                _native = DelegateSupport.ConvertDelegate<Camera.CameraCallback>(
                    (Action<Camera>)Run);
                Camera.onPreCull = Camera.onPreCull == null ? _native :
                    Il2CppSystem.Delegate.Combine(Camera.onPreCull, _native).Cast<Camera.CameraCallback>();
            }
            return entry;
        }

        private static void Run(Camera camera)
        {
            // While this is set, Prune returns at once, so Dispose from inside a callback cannot
            // shift the list under the loop.
            _running = true;
            // Entries added by a callback during this pass first run for the next camera.
            var count = Entries.Count;
            for (var i = 0; i < count; i++) {
                var entry = Entries[i];
                // Disposed entries stay in the list until the sweep below, so they must be skipped
                // here.
                if (entry.Ended) continue;
                try {
                    entry.Callback(camera);
                } catch (Exception error) {
                    // A throwing callback keeps running for later cameras, but only its first
                    // failure is logged.
                    if (!entry.Reported) {
                        entry.Reported = true;
                        Log.For(entry.ModId).ErrorOnce("core-callback-failed",
                            $"{entry.ModId} pre-cull callback failed: {error}");
                    }
                }
            }
            _running = false;
            // An entry can end inside its own callback, which Prune would rather hold off
            // from until it is over; sweep once the loop's indices are settled.
            Prune();
        }

        private static void Prune()
        {
            if (_running) return;
            Entries.RemoveAll(entry => entry.Ended);
            // Unbinding once the list is empty sets _native to null, so a later Add binds afresh.
            if (Entries.Count == 0 && _native != null) {
                // Remove returns null when nothing is left on the chain; the ?. keeps that null
                // instead of casting it.
                Camera.onPreCull = Il2CppSystem.Delegate.Remove(Camera.onPreCull, _native)?.Cast<Camera.CameraCallback>();
                _native = null;
            }
        }

        private sealed class Entry : IDisposable
        {
            internal readonly string ModId;
            internal readonly Action<Camera> Callback;
            internal bool Ended;
            internal bool Reported;
            internal Entry(string modId, Action<Camera> callback) { ModId = modId; Callback = callback; }
            public void Dispose()
            {
                // A second Dispose does nothing, so Prune runs once per entry.
                if (Ended) return;
                Ended = true;
                Prune();
            }
        }
    }
}
