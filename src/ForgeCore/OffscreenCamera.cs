using System;
using UnityEngine;

namespace ForgeCore;

/// <summary>One hidden camera the mod draws with, by hand, into a texture the caller gives.</summary>
/// <remarks>
/// <para>The camera is made once, on a hidden object that is kept across level loads, and is left
/// disabled, so it draws only when <see cref="Render"/> asks, on the calling thread. It is made again
/// only if Unity destroyed it.</para>
/// <para>The scene's actual camera is never touched.</para>
/// </remarks>
internal static class OffscreenCamera
{
    /// <summary>The hidden camera, made once, until Unity destroys it.</summary>
    private static Camera _camera;

    /// <summary>Draws into <paramref name="target"/> with the hidden camera; <paramref name="setup"/> tunes it first.</summary>
    /// <remarks>
    /// <para><paramref name="setup"/> runs on every drawing. <b>Every other property is set again before each
    /// drawing</b>: an empty culling mask, a clear solid background, a perspective view of 60 degrees from
    /// 0.3 to 1000, no HDR, no MSAA and no occlusion culling. Position, rotation and whatever else the
    /// drawing needs are the setup's to set.</para>
    /// <para>The camera lets go of the target once it has drawn.</para>
    /// </remarks>
    /// <param name="target">What the camera draws onto. The caller owns its life.</param>
    /// <param name="setup">Tunes the camera before it draws; runs on every drawing.</param>
    internal static void Render(RenderTexture target, Action<Camera> setup)
    {
        // Both arguments are checked before Get, so a null one throws without creating the hidden
        // camera.
        if (target == null) { throw new ArgumentNullException(nameof(target)); }
        if (setup == null) { throw new ArgumentNullException(nameof(setup)); }
        var camera = Get();
        // Defaults first, so each drawing starts from the same camera and the setup may override any of them.
        camera.cullingMask = 0;
        camera.clearFlags = CameraClearFlags.SolidColor;
        camera.backgroundColor = Color.clear;
        camera.orthographic = false;
        camera.fieldOfView = 60f;
        camera.nearClipPlane = 0.3f;
        camera.farClipPlane = 1000f;
        camera.allowHDR = false;
        camera.allowMSAA = false;
        camera.useOcclusionCulling = false;
        // The setup runs after the defaults, so whatever it sets wins; a target it sets is
        // replaced by the next line.
        setup(camera);
        camera.targetTexture = target;
        try
        {
            // Render draws now, on this thread, even though the camera component stays disabled.
            camera.Render();
        }
        finally
        {
            // The camera outlives this drawing, and the caller owns that target's life: a camera still
            // aimed at it would be drawing into whatever the caller freed it for.
            camera.targetTexture = null;
        }
    }

    /// <summary>The hidden camera, made once; made again if Unity destroyed it.</summary>
    private static Camera Get()
    {
        // Checked on every drawing, so a camera Unity has destroyed is replaced before it is used.
        if (!NativeObjects.Gone(_camera)) { return _camera; }
        // A hidden, unsaved object that holds only the camera, kept across level loads.
        var holder = new GameObject("ForgeCore offscreen camera") { hideFlags = HideFlags.HideAndDontSave | HideFlags.DontUnloadUnusedAsset };
        UnityEngine.Object.DontDestroyOnLoad(holder);
        _camera = holder.AddComponent<Camera>();
        // Drawn only when asked: a camera left enabled draws every frame.
        _camera.enabled = false;
        return _camera;
    }
}
