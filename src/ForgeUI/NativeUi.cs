/*
 * Helpers for Unity UI objects through the IL2CPP interop layer: they build textures and sprites
 * from per-pixel alpha functions, give a signed distance to a triangle, skip text and active-state
 * writes that change nothing, find a camera for a transform, and format debug strings. The sprite
 * builders share one path. An alpha function fills a white RGBA32 pixel array, which goes to
 * Il2CppArrays.Upload, and then Apply makes the texture no longer readable. ClipFallbackGlyphs
 * shares one MaterialPropertyBlock and a failure flag across calls, so after its first exception
 * it only returns.
 */
using ForgeCore;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ForgeUI;

internal static class NativeUi
{
    // Removes every component whose type name contains "Localiz" (such as a LocalizedText)
    // while keeping the text as it is.
    internal static void StripLocalization(GameObject root)
    {
        // Passing true includes inactive children. The match is ordinal and case-sensitive, so
        // "LocalizedText" matches but a lowercase "localize" would not. DestroyImmediate removes
        // the components at once, so code that runs later in the same frame no longer finds them.
        foreach (MonoBehaviour c in root.GetComponentsInChildren<MonoBehaviour>(true))
            if (c != null && c.GetIl2CppType().Name.Contains("Localiz", StringComparison.Ordinal))
                UnityEngine.Object.DestroyImmediate(c);
    }

    /// <summary>
    /// Builds a one-line debug summary, for example "components [Transform MeshRenderer ],
    /// materials 1, children [Label (Transform TextMeshPro ) ]". A null component slot prints "?",
    /// and an object with no MeshRenderer reports 0 materials.
    /// </summary>
    internal static string Structure(GameObject go)
    {
        var sb = new System.Text.StringBuilder("components [");
        foreach (Component c in go.GetComponents<Component>())
            sb.Append(c == null ? "?" : c.GetIl2CppType().Name).Append(' ');
        MeshRenderer mr = go.GetComponent<MeshRenderer>();
        sb.Append("], materials ").Append(mr != null ? mr.sharedMaterials.Length : 0).Append(", children [");
        // Lists only direct children; deeper descendants are not visited.
        for (int i = 0; i < go.transform.childCount; i++)
        {
            GameObject child = go.transform.GetChild(i).gameObject;
            sb.Append(child.name).Append(" (");
            foreach (Component c in child.GetComponents<Component>())
                sb.Append(c == null ? "?" : c.GetIl2CppType().Name).Append(' ');
            sb.Append(") ");
        }
        return sb.Append(']').ToString();
    }

    // Copies each list text's property block onto its fallback-font sub-meshes (Chinese,
    // among others), so those glyphs are clipped like the text itself; MPB keeps it instance-safe.
    private static MaterialPropertyBlock _clipBlock;
    /// <summary>
    /// Once an exception has been caught this stays true, so the error is logged a single time and
    /// every later call returns at once.
    /// </summary>
    private static bool _glyphClipFailed;

    /// <summary>
    /// Walks every TMP_SubMesh under the feeder's scan root, inactive ones included. It reads the
    /// parent text's own renderer block into the shared block and then writes that block onto the
    /// sub-mesh renderer. Reusing one block works because GetPropertyBlock replaces its contents
    /// before each SetPropertyBlock.
    /// </summary>
    internal static void ClipFallbackGlyphs(UIClipFeeder feeder)
    {
        // WasCollected is true when the native object behind the interop wrapper is gone; touching
        // its fields then would fail.
        if (_glyphClipFailed || feeder == null || feeder.WasCollected) return;
        try
        {
            Transform root = feeder.m_clippingScanRoot;
            if (root == null) return;
            _clipBlock ??= new MaterialPropertyBlock();
            foreach (TMP_SubMesh sub in root.GetComponentsInChildren<TMP_SubMesh>(true))
            {
                TMP_Text text = sub.textComponent;
                Renderer renderer = sub.renderer;
                if (text == null || renderer == null) continue;
                Renderer own = text.GetComponent<Renderer>();
                if (own == null) continue;
                own.GetPropertyBlock(_clipBlock);
                renderer.SetPropertyBlock(_clipBlock);
            }
        }
        catch (Exception ex)
        {
            _glyphClipFailed = true;
            Plugin.Error("ui-list-fallback-glyphs-not-clipped",
                "Fallback-font glyphs (Chinese, among others) of list texts could not be handed to the list's clipping; they may show past the list's edge: " + ex);
        }
    }

    internal static void SetText(TextMeshPro text, string value)
    {
        // Assigning the identical value still makes TMP rebuild its mesh.
        if (text.text != value)
            text.SetText(value, true);
    }

    internal static void SetActive(Component component, bool active)
    {
        // Re-assigning the active state issues an activation notification.
        if (component.gameObject.activeSelf != active)
            component.gameObject.SetActive(active);
    }

    /// <summary>
    /// Wraps BuildTexture in a sprite that covers the whole texture with a centered pivot. Size in
    /// units is pixels divided by pixelsPerUnit, so 64 px at 64 ppu gives 1 unit. HideAndDontSave
    /// keeps the sprite out of the hierarchy and out of saving, and stops unused-asset unloading
    /// from freeing it.
    /// </summary>
    internal static Sprite Build(string name, int width, int height, float pixelsPerUnit, Func<int, int, float> alpha)
    {
        Sprite sprite = Sprite.Create(BuildTexture(name, width, height, alpha),
            new Rect(0, 0, width, height), new Vector2(0.5f, 0.5f), pixelsPerUnit);
        sprite.name = name;
        sprite.hideFlags = HideFlags.HideAndDontSave;
        return sprite;
    }

    /// <summary>
    /// The alpha function receives integer pixel indices, with y counted from the bottom row. Its
    /// result is clamped to [0,1] and scaled to a byte with Math.Round's round-to-even, so 0.5
    /// becomes 127.5, which rounds to 128.
    /// </summary>
    internal static Texture2D BuildTexture(string name, int width, int height, Func<int, int, float> alpha)
    {
        Texture2D texture = new(width, height, TextureFormat.RGBA32, false)
        {
            name = name,
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.HideAndDontSave
        };
        // Row-major layout: the pixel at (x, y) sits at y * width + x, which is bottom-up, as
        // Unity orders texture pixels.
        Color32[] pixels = new Color32[width * height];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                pixels[y * width + x] = new Color32(255, 255, 255, (byte)Math.Round(Math.Clamp(alpha(x, y), 0f, 1f) * 255f));
        Il2CppArrays.Upload(texture, pixels);
        // Apply builds no mipmaps and drops the CPU-side copy (makeNoLongerReadable), so these
        // pixels cannot be read back or changed afterward.
        texture.Apply(false, true);
        return texture;
    }

    /// <summary>
    /// Same pixels as BuildTexture, but with Repeat wrap so a tiled Image can repeat the texture.
    /// Using ppu equal to size makes one tile one unit. The FullRect mesh keeps the quad over the
    /// whole texture, as tiled drawing expects.
    /// </summary>
    internal static Sprite BuildTile(string name, int size, Func<int, int, float> alpha)
    {
        Texture2D texture = BuildTexture(name, size, size, alpha);
        texture.wrapMode = TextureWrapMode.Repeat;
        Sprite sprite = Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), size, 0, SpriteMeshType.FullRect);
        sprite.name = name;
        sprite.hideFlags = HideFlags.HideAndDontSave;
        return sprite;
    }

    // 9-sliced geometric shape: 4 corners + borders + center in one Image (type
    // Sliced). Alpha is computed per pixel from the continuous function at its
    // center, so edges stay smooth at any size.
    internal static Sprite BuildSliced(string name, int size, float pixelsPerUnit, Vector4 border, Func<float, float, float> alpha)
    {
        Texture2D texture = new(size, size, TextureFormat.RGBA32, false)
        {
            name = name,
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.HideAndDontSave
        };
        Color32[] pixels = new Color32[size * size];
        // Unlike BuildTexture, alpha is sampled at pixel centers (x + 0.5, y + 0.5), so pixel 0 is
        // evaluated at 0.5.
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
                pixels[y * size + x] = new Color32(255, 255, 255,
                    (byte)Math.Round(Math.Clamp(alpha(x + 0.5f, y + 0.5f), 0f, 1f) * 255f));
        Il2CppArrays.Upload(texture, pixels);
        texture.Apply(false, true);
        // The border Vector4 is in pixels, ordered left, bottom, right, top; these slice widths
        // stay fixed while the center stretches.
        Sprite sprite = Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f),
            pixelsPerUnit, 0, SpriteMeshType.FullRect, border);
        sprite.name = name;
        sprite.hideFlags = HideFlags.HideAndDontSave;
        return sprite;
    }

    /// <summary>
    /// Returns the signed distance from p to the triangle, in the same units as the vertices:
    /// positive inside, negative outside, taking the smallest of the three edge distances. The
    /// winding sign makes vertex order irrelevant. Example with (0,0), (4,0), (0,4) and p=(1,1):
    /// edge distances are 1, about 1.414 and 1, so the result is 1.
    /// </summary>
    internal static float Triangle(Vector2 p, Vector2[] t)
    {
        float d = float.MaxValue;
        int side = Math.Sign((t[1].x - t[0].x) * (t[2].y - t[0].y) - (t[1].y - t[0].y) * (t[2].x - t[0].x));
        for (int i = 0; i < 3; i++)
        {
            Vector2 a = t[i];
            Vector2 e = t[(i + 1) % 3] - a;
            d = Math.Min(d, side * (e.x * (p.y - a.y) - e.y * (p.x - a.x)) / e.magnitude);
        }
        return d;
    }

    /// <summary>
    /// Looks first for a Camera on t or any ancestor. Failing that, it takes the first camera under
    /// the GuiManager root whose culling mask includes t's layer, then any enabled camera from
    /// Camera.allCameras that does. For layer 5 the mask bit is 1 &lt;&lt; 5 = 32. It returns null
    /// when nothing renders that layer.
    /// </summary>
    internal static Camera CameraFor(Transform t)
    {
        for (Transform c = t; c != null; c = c.parent)
        {
            Camera cam = c.GetComponent<Camera>();
            if (cam != null) return cam;
        }
        int layer = 1 << t.gameObject.layer;
        Transform guiRoot = GuiManager.Current != null ? GuiManager.Current.m_root : null;
        if (guiRoot != null)
            foreach (Camera cam in guiRoot.GetComponentsInChildren<Camera>(true))
                if ((cam.cullingMask & layer) != 0)
                    return cam;
        foreach (Camera cam in Camera.allCameras)
            if ((cam.cullingMask & layer) != 0)
                return cam;
        return null;
    }

    /// <summary>
    /// Returns "[gone]" for null or destroyed components. drawn counts renderers that are enabled
    /// and active in the hierarchy, out of all renderers found, inactive ones included. The parent
    /// path is written nearest-first as "/Panel/Canvas/Root", and it stops once it reaches 120
    /// characters, so the last name may push it slightly past that.
    /// </summary>
    internal static string Describe(Component window)
    {
        if (window == null) return "[gone]";
        Transform xf = window.transform;
        int drawn = 0;
        Il2CppArrayBase<Renderer> renderers = window.GetComponentsInChildren<Renderer>(true);
        foreach (Renderer r in renderers)
            if (r.enabled && r.gameObject.activeInHierarchy) drawn++;
        var parents = new System.Text.StringBuilder();
        for (Transform p = xf.parent; p != null && parents.Length < 120; p = p.parent)
            parents.Append('/').Append(p.name);
        return $"[{window.gameObject.name} active={window.gameObject.activeInHierarchy} world={Vec(xf.position)} local={Vec(xf.localPosition)} scale={Vec(xf.lossyScale)} drawn={drawn}/{renderers.Length} parents={parents}]";
    }

    /// <summary>
    /// Uses the invariant culture with at most one decimal and no trailing zero: 2.0 prints as "2"
    /// and 3.14 as "3.1".
    /// </summary>
    internal static string Vec(Vector3 v) => $"({v.x.ToString("0.#", CultureInfo.InvariantCulture)}, {v.y.ToString("0.#", CultureInfo.InvariantCulture)}, {v.z.ToString("0.#", CultureInfo.InvariantCulture)})";

    internal static string F(float v) => v.ToString("0.#", CultureInfo.InvariantCulture);
}
