using BepInEx.Unity.IL2CPP.Utils;
using ForgeCore;
using UnityEngine;

namespace ForgeVisual;

/// <summary>One moment's scene, read once per frame and shared by every effect that draws there.
/// The eye comes from whichever camera renders it. It is what billboards turn toward, and the
/// field of view is read from it.</summary>
internal static partial class Scene
{
    internal static float Now { get; private set; }
    internal static float Delta { get; private set; }
    static Vector3 _eye;
    static bool _hasEye;
    static UnityEngine.Camera _camera;
    static nint _softCamera;

    internal static Vector3 Eye
    {
        get
        {
            ReadEye();
            return _eye;
        }
    }

    internal static bool HasEye
    {
        get
        {
            ReadEye();
            return _hasEye;
        }
    }

    internal static UnityEngine.Camera EyeCamera
    {
        get
        {
            ReadEye();
            return _camera;
        }
    }

    /// <summary>Where the eye is looking, read off the same camera the eye came from.</summary>
    internal static Vector3 EyeForward
    {
        get
        {
            ReadEye();
            return _forward;
        }
    }

    internal static float TanCone
    {
        get
        {
            ReadEye();
            return _tanCone;
        }
    }

    /// <summary>Tan of the eye's vertical half-angle, read off the same camera the eye came from.</summary>
    internal static float TanHalfFov
    {
        get
        {
            ReadEye();
            return _tanHalfFov;
        }
    }

    static int _eyeFrame = -1;
    /// <summary>
    /// Field initialisers: these are what the getters below return until ReadEye first writes them.
    /// </summary>
    static float _tanHalfFov = 0.7f;
    static Vector3 _forward = Vector3.forward;
    static float _tanCone = 2f;

    /// <summary>Materials with a soft twin read the camera's depth texture through
    /// <c>_ForgeSoftDepth</c>; where the camera has no depth texture, the hard twin is drawn
    /// instead. One global flag switches between the two, set only when the answer changes.</summary>
    static readonly int SoftDepthId = Shader.PropertyToID("_ForgeSoftDepth");
    /// <summary>
    /// -1 is neither value SoftDepth produces, so its first call always sets the global.
    /// </summary>
    static float _softDepth = -1f;

    internal static void Subscribe()
    {
        // Only a level end sweeps LitMaterial before clearing; a checkpoint reload just clears.
        ForgeCore.GameEvents.LevelEnded += () => { LitMaterial.SweepDead(); Clear(); };
        ForgeCore.GameEvents.CheckpointReloaded += Clear;
    }

    internal static int WorldMask => LayerManager.MASK_WORLD;

    /// <summary>One tick of everything that draws, every frame.</summary>
    internal static void Tick()
    {
        // Set before any step runs, so every step in this frame sees the same Now and Delta.
        Now = Frame.GameTime;
        Delta = Frame.DeltaTime;
        ReadEye();

        // Every step is guarded on its own: one that throws logs once and goes quiet for the
        // frame, while the rest still draw.
        try { PoseCopy.RestoreHeld(); } catch (System.Exception e) { StepFailed("held items", e); }
        // Ambient is the one step handed the frame's delta instead of the time.
        try { Ambient.Tick(Delta); } catch (System.Exception e) { StepFailed("ambient", e); }
        try { SpritePool.Tick(Now); } catch (System.Exception e) { StepFailed("sprites", e); }
        try { PointLights.Tick(Now); } catch (System.Exception e) { StepFailed("point lights", e); }
        try { Fx.Tick(Now); } catch (System.Exception e) { StepFailed("effects", e); }
        try { FxInstancePool.TickAll(Now); } catch (System.Exception e) { StepFailed("effect instances", e); }
        try { GroundMarker.TickAll(Now); } catch (System.Exception e) { StepFailed("ground markers", e); }
        try { Beams.TickAll(Now); } catch (System.Exception e) { StepFailed("beams", e); }
        try { Trails.Tick(Now); } catch (System.Exception e) { StepFailed("trails", e); }
        try { GlowSpot.TickAll(Now); } catch (System.Exception e) { StepFailed("glow spots", e); }
        try { Persons.Tick(Now); } catch (System.Exception e) { StepFailed("hidden persons", e); }
    }

    /// <summary>A frame-update step failed: name it and log why, once.</summary>
    internal static void StepFailed(string step, System.Exception error) =>
        Plugin.Logger.ErrorOnce("visual-frame-update-failed",
            "ForgeVisual frame update (" + step + ") failed: " + error);

    /// <summary>Picks the depth-free or the depth-fed twin of every material that has one, for
    /// the camera the frame is being drawn through. Touches a global only when the answer
    /// changes.</summary>
    static void SoftDepth(UnityEngine.Camera camera)
    {
        // actualRenderingPath, not renderingPath: it is the path the camera really uses once
        // player settings and hardware fallback are applied.
        var deferred = camera.actualRenderingPath == RenderingPath.DeferredShading;
        // Bit 1 is DepthTextureMode.Depth. Deferred shading counts as having depth whatever that
        // flag says. soft is only ever 0 or 1, so the exact compare below is enough.
        var soft = deferred || ((int)camera.depthTextureMode & 1) != 0 ? 1f : 0f;
        if (soft == _softDepth) return;
        _softDepth = soft;
        Shader.SetGlobalFloat(SoftDepthId, soft);
    }

    /// <summary>Levels end and checkpoints reload the scene out from under every retained
    /// object. The pools drop their references first: holding one that Unity has destroyed
    /// would not crash, but the next pick out of the free list would hand it back.</summary>
    internal static void Clear()
    {
        _softCamera = System.IntPtr.Zero;

        // Players and pose copies are stopped first, while the pools below still hold what they
        // drive.
        FirstPersonArms.StopAll();
        JointPlayer.StopAll();
        PoseCopy.StopAll();
        HeldOff.Forget();
        Persons.Clear();
        SpritePool.Clear();
        PointLights.Clear();
        CameraShake.Clear();
        FxInstancePool.ClearAll();
        ParticlePool.ClearAll();
        Fx.Clear();
        GroundMarker.ClearAll();
        Beams.ClearAll();
        Trails.ClearAll();
        GlowSpot.ClearAll();
        OutlineDraw.Clear();
    }
}
