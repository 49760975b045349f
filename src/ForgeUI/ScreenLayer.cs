using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace ForgeUI;

/// <summary>
/// The one screen that full-screen pieces are drawn into: an orthographic camera on an unused layer, over
/// the whole screen, its geometry authored in that camera's own space — so every overlay is a real quad
/// drawn over the game's picture.
/// </summary>
internal static class ScreenLayer
{
    static GameObject? _root;
    static Camera? _camera;
    static Mesh? _quad;
    static int _users;
    static bool _unavailable;

    /// <summary>The layer the screen is drawn on; no other camera renders it.</summary>
    internal static int Layer { get; private set; }

    /// <summary>The width, in pixels, the overlay covers.</summary>
    internal static int Width { get; private set; }

    /// <summary>The height, in pixels, the overlay covers.</summary>
    internal static int Height { get; private set; }

    /// <summary>Bumped whenever the pieces are made again, so a caller may find its own stale.</summary>
    internal static int Generation { get; private set; }

    /// <summary>Width divided by height; what a quad needs so a 1-by-1 unit shows as a square on screen.</summary>
    internal static float Aspect { get; private set; } = 1f;

    /// <summary>The screen's arbiter, shared by every creator's overlay objects.</summary>
    internal static readonly ScreenArbiter Arbiter = new();

    /// <summary>A one-by-one quad, centred on its own origin.</summary>
    internal static Mesh? Quad => _quad;

    /// <summary>
    /// Shows the screen while somebody is using it and the HUD is not away, hides it otherwise.
    /// </summary>
    internal static void Refresh()
    {
        if (_root == null || _root.WasCollected)
            return;
        // The HUD being away hides the screen even while it has users.
        bool on = _users > 0 && !HudFocus.Away;
        if (_root.activeSelf != on)
            _root.SetActive(on);
        // A disabled camera leaves the render list, so an unused screen costs nothing.
        if (_camera!.enabled != on)
            _camera.enabled = on;
    }

    /// <summary>
    /// Makes the screen if it is absent or a different size, and returns whether it is there.  A second
    /// call with the same resolution does nothing, which is what keeps an overlay's memoisation valid:
    /// this bumps <see cref="Generation"/> only when it rebuilds.
    /// </summary>
    internal static bool Ensure()
    {
        if (_unavailable)
            return false;
        // A resolution change rebuilds everything and bumps Generation, so overlays rebuild their
        // own pieces.
        if (_root != null && !_root.WasCollected && Width == ForgeCore.Frame.ScreenWidth && Height == ForgeCore.Frame.ScreenHeight)
            return true;
        try
        {
            Build();
        }
        catch (Exception e)
        {
            // Sticky: the layer is never tried again.
            _unavailable = true;
            Plugin.Error("ui-screen-overlay-layer",
                "The screen overlay layer could not be built; screen overlays are off: " + e);
            return false;
        }

        return true;
    }

    /// <summary>Builds a fresh screen, destroying any previous one.  Every piece built on the old one is gone.</summary>
    static void Build()
    {
        if (_root != null && !_root.WasCollected)
            UnityEngine.Object.Destroy(_root);
        if (_quad != null && !_quad.WasCollected)
            UnityEngine.Object.Destroy(_quad);
        Width = ForgeCore.Frame.ScreenWidth;
        Height = ForgeCore.Frame.ScreenHeight;
        // Max keeps a zero height from dividing by zero; 1920 by 1080 gives 1.778.
        Aspect = (float)Width / Math.Max(1, Height);

        // A layer no other camera renders, so only this screen's camera draws it.
        Layer = ForgeCore.SpareLayers.Unseen();
        if (Layer < 0)
        {
            Plugin.Error("ui-screen-layer-no-spare-layer",
                "No layer is left that no camera draws; full-screen effects use layer 31, which other "
                + "cameras also draw.");
            Layer = 31;
        }

        _root = new GameObject("ForgeUI.Screen") { layer = Layer };
        UnityEngine.Object.DontDestroyOnLoad(_root);

        var camera = new GameObject("Camera") { layer = Layer };
        camera.transform.SetParent(_root.transform, false);
        _camera = camera.AddComponent<Camera>();
        _camera.orthographic = true;
        // Half-size 0.5 makes the view one unit tall and Aspect units wide, matching At's mapping.
        _camera.orthographicSize = 0.5f;
        _camera.nearClipPlane = 0.1f;
        _camera.farClipPlane = 5f;
        _camera.clearFlags = CameraClearFlags.Depth; // Draws onto the scene's picture; only depth is cleared.
        // Only this layer is drawn.
        _camera.cullingMask = 1 << Layer;
        _camera.depth = 500f;                        // After everything it draws over, before whatever comes later.
        _camera.allowHDR = false;
        _camera.allowMSAA = false;
        _camera.useOcclusionCulling = false;
        _camera.enabled = false;

        _quad = new Mesh { name = "ForgeUI.Screen.Quad", hideFlags = HideFlags.HideAndDontSave };
        _quad.vertices = new Vector3[]
        {
            new(-0.5f, -0.5f, 0f), new(0.5f, -0.5f, 0f), new(-0.5f, 0.5f, 0f), new(0.5f, 0.5f, 0f),
        };
        _quad.triangles = new int[] { 0, 2, 1, 2, 3, 1 };
        _quad.uv = new Vector2[] { new(0f, 0f), new(1f, 0f), new(0f, 1f), new(1f, 1f) };
        _quad.RecalculateBounds();

        // The screen starts hidden. Users counted against the old screen counted pieces that are
        // gone, so the count restarts at zero.
        _root.SetActive(false);
        _users = 0;
        Generation++;
    }

    // ---- for the overlays that draw on this screen ----

    /// <summary>A material that draws onto the screen at the given render queue.</summary>
    internal static Material Material(Shader shader, Color colour, int queue)
    {
        var material = new Material(shader) { color = colour, renderQueue = queue };
        material.hideFlags = HideFlags.HideAndDontSave;
        return material;
    }

    /// <summary>An empty group on the screen to hang pieces on.</summary>
    internal static GameObject Group(string name)
    {
        var group = new GameObject(name) { layer = Layer };
        group.transform.SetParent(_root!.transform, false);
        return group;
    }

    /// <summary>A mesh on the screen, or on <paramref name="parent"/>, one unit in front of the camera.</summary>
    internal static GameObject Piece(string name, Mesh mesh, Material material, GameObject? parent = null)
    {
        var go = new GameObject(name) { layer = Layer };
        go.transform.SetParent((parent ?? _root!).transform, false);
        go.transform.localPosition = new Vector3(0, 0, 1);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        return go;
    }

    /// <summary>A point from the screen's own middle, in screen heights: up is positive.</summary>
    internal static Vector3 At(float u, float v) => new((u - 0.5f) * Aspect, v - 0.5f, 0f);

    /// <summary>Renders the screen once now, into a small rectangle that is thrown away, so its shader variant is compiled outside a moment.</summary>
    /// <remarks>Does nothing while there is no screen.</remarks>
    internal static void RenderOnce()
    {
        if (_root == null || _root.WasCollected || _camera == null)
            return;
        bool rootOn = _root.activeSelf;
        bool cameraOn = _camera.enabled;
        var target = RenderTexture.GetTemporary(16, 16, 0);
        _root.SetActive(true);
        // An explicit Render draws even with the camera disabled. Disabling it keeps the normal
        // per-frame render out, and both states are put back afterwards.
        _camera.enabled = false;
        _camera.targetTexture = target;
        _camera.Render();
        _camera.targetTexture = null;
        _camera.enabled = cameraOn;
        _root.SetActive(rootOn);
        RenderTexture.ReleaseTemporary(target);
    }

    /// <summary>
    /// A count of who wants the screen.  When nobody does, the camera leaves the renderer's list, so nobody
    /// who never uses a screen effect pays for one.  A user's count is abandoned when the screen is made
    /// again: the pieces it counted are gone.
    /// </summary>
    internal sealed class User
    {
        bool _on;
        int _generation = -1;

        internal void Use(bool on)
        {
            // Each User sees a new generation and drops its flag without subtracting, because
            // Build has already zeroed the count.
            if (_generation != Generation)
            {
                _on = false;
                _generation = Generation;
            }

            if (_on == on)
                return;
            _on = on;
            _users += on ? 1 : -1;
            // Never below zero.
            if (_users < 0)
                _users = 0;
            Refresh();
        }

        internal void Reset()
        {
            _on = false;
            _generation = Generation;
        }
    }
}
