/*
 * Loads the package's eight shaders from an embedded asset bundle on first use and hands them out
 * through properties that return null whenever any of them is missing or has been unloaded. Only
 * one load is ever attempted, and a later loss is logged once. Around these shaders sit shared
 * helpers: a cached marker material, blend setup for particle materials, a cached quad mesh,
 * UV-cell quads for sprite sheets, and generated soft textures. Find separately caches shaders
 * looked up by name.
 */
using System;
using ForgeCore;
using UnityEngine;
using UnityEngine.Rendering;
using Il2CppMesh = Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<UnityEngine.Vector3>;
using Il2CppUV = Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<UnityEngine.Vector2>;
using Il2CppColors = Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<UnityEngine.Color32>;
using Il2CppTriangles = Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<int>;

namespace ForgeVisual;

internal static class ShaderBundle
{
    /// <summary>
    /// Only its first twelve characters are logged, when the bundle loads.
    /// </summary>
    internal const string SourceSha256 = "003c36a5550377ce715b68021669ccd7883f77a6b8df4669318902442158a814";
    internal const string ParticleAsset = "Assets/ForgeVisualParticle.shader";
    internal const string MarkerAsset = "Assets/ForgeVisualMarker.shader";
    internal const string OutlineAsset = "Assets/ForgeVisualOutline.shader";
    internal const string ProceduralAsset = "Assets/ForgeVisualProcedural.shader";
    internal const string ToonForwardAsset = "Assets/ForgeVisualToonForward.shader";
    internal const string ToonDeferredAsset = "Assets/ForgeVisualToonDeferred.shader";
    internal const string ToonOverlayAsset = "Assets/ForgeVisualToonOverlay.shader";
    internal const string LitCutoutAsset = "Assets/ForgeVisualLitCutout.shader";

    /// <summary>
    /// Returns the bundle's raw bytes, which Load hands to Assets.LoadBytes.
    /// </summary>
    internal static byte[] Read() => Assets.Embedded("ForgeCore.Shaders.forgevisual-shaders.shaderbundle");
}
/// <summary>Shared procedural shaders and generated resources.</summary>
public static class Shaders
{
    private static readonly int Src = Shader.PropertyToID("_Src"), Dst = Shader.PropertyToID("_Dst"), Additive = Shader.PropertyToID("_Additive");
    /// <summary>
    /// Set before the single load attempt and never cleared, so a failed load is not retried.
    /// </summary>
    private static bool _tried;
    private static Shader _particle, _marker, _outline, _procedural;
    private static Shader _toonForward, _toonDeferred, _toonOverlay, _litCutout;
    private static Material _markerMaterial;
    private static Mesh _quad;
    /// <summary>Shaders found by name.</summary>
    private static readonly System.Collections.Generic.Dictionary<string, Shader> Game = new(StringComparer.Ordinal);

    /// <summary>
    /// Each property checks all eight shaders, so losing any one makes every property return null.
    /// </summary>
    internal static Shader Particle { get { return Load() ? _particle : null; } }
    internal static Shader Outline { get { return Load() ? _outline : null; } }
    internal static Shader Procedural { get { return Load() ? _procedural : null; } }
    internal static Shader ToonForward { get { return Load() ? _toonForward : null; } }
    internal static Shader ToonDeferred { get { return Load() ? _toonDeferred : null; } }
    internal static Shader ToonOverlay { get { return Load() ? _toonOverlay : null; } }
    internal static Shader LitCutout { get { return Load() ? _litCutout : null; } }

    /// <summary>A shader by name, cached once found.</summary>
    public static Shader Find(string name)
    {
        // A cached entry whose shader has since been destroyed fails Unity's null check and is
        // looked up again.
        if (Game.TryGetValue(name, out var found) && found != null)
        {
            return found;
        }
        found = Shader.Find(name);
        if (found != null)
        {
            Game[name] = found;
        }
        else
        {
            // Misses are not cached, so a shader that becomes available later is found on a
            // following call.
            Game.Remove(name);
        }
        return found;
    }

    internal static Material Marker()
    {
        // WasCollected marks a managed wrapper whose native object is gone; either case builds a
        // new material.
        if (_markerMaterial != null && !_markerMaterial.WasCollected)
        {
            return _markerMaterial;
        }
        if (!Load())
        {
            return null;
        }
        // Load returning true guarantees _marker is alive at this point.
        _markerMaterial = new Material(_marker) { name = "ForgeVisual marker", hideFlags = HideFlags.HideAndDontSave };
        return _markerMaterial;
    }

    internal static Material Make(Texture texture, FxBlend blend, string name)
    {
        var shader = Particle;
        if (shader == null)
        {
            return null;
        }
        var material = new Material(shader) { name = name, mainTexture = texture, hideFlags = HideFlags.HideAndDontSave };
        Apply(material, blend);
        return material;
    }

    internal static void Apply(Material material, FxBlend blend)
    {
        var additive = blend == FxBlend.Additive;
        // Additive uses One, One with _Additive set to 1; otherwise it alpha-blends with SrcAlpha,
        // OneMinusSrcAlpha and _Additive 0. Unlike Procedural.CreateMaterial, the additive source
        // factor here ignores alpha.
        material.SetFloat(Src, additive ? (float)BlendMode.One : (float)BlendMode.SrcAlpha);
        material.SetFloat(Dst, additive ? (float)BlendMode.One : (float)BlendMode.OneMinusSrcAlpha);
        material.SetFloat(Additive, additive ? 1f : 0f);
    }

    internal static Material SpriteMaterial(SpriteSheet sheet, FxBlend blend) => sheet.Material(blend);

    /// <summary>
    /// Rebuilt if its native mesh was collected; Cell(1, 1, 0) spans the whole texture, u and v
    /// both from 0 to 1.
    /// </summary>
    internal static Mesh Quad() => _quad != null && !_quad.WasCollected ? _quad : (_quad = Cell(1, 1, 0, "ForgeVisual quad"));

    /// <summary>A flat quad with a chosen UV cell.</summary>
    internal static Mesh Cell(int columns, int rows, int index, string name)
    {
        // Cells count row by row from the top-left. With 4 columns, 2 rows and index 5: column 5 %
        // 4 = 1 gives u 0.25 to 0.5, row 5 / 4 = 1 gives v1 = 1 - 1/2 = 0.5 and v0 = 0, the second
        // cell of the lower row.
        float u0 = (float)(index % columns) / columns, u1 = u0 + 1f / columns;
        float v1 = 1f - (float)(index / columns) / rows, v0 = v1 - 1f / rows;
        var mesh = new Mesh { name = name, hideFlags = HideFlags.HideAndDontSave };
        // A unit quad centred on the origin in the XY plane; vertex order is bottom-left,
        // bottom-right, top-left, top-right, matching the UVs below.
        mesh.vertices = new Il2CppMesh(new Vector3[] {
            new(-0.5f, -0.5f, 0f), new(0.5f, -0.5f, 0f), new(-0.5f, 0.5f, 0f), new(0.5f, 0.5f, 0f) });
        mesh.uv = new Il2CppUV(new Vector2[] { new(u0, v0), new(u1, v0), new(u0, v1), new(u1, v1) });
        var white = new Color32(255, 255, 255, 255);
        // White vertex colours leave tinting to the material.
        mesh.colors32 = new Il2CppColors(new Color32[] { white, white, white, white });
        mesh.triangles = new Il2CppTriangles(new[] { 0, 2, 1, 2, 3, 1 });
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>A generated soft-round texture: alpha only, white colour.</summary>
    internal static Texture2D SoftDot()
    {
        // Each call builds a new 64 by 64 texture; nothing here caches or frees it.
        const int size = 64;
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = VisualNames.Join("Forge", "soft-dot"), wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // Maps pixel coordinates to -1..1 across the texture, so the radius is 1 at the
                // edge midpoints and above 1 in the corners.
                float dx = x / (size - 1f) * 2f - 1f, dy = y / (size - 1f) * 2f - 1f;
                // Alpha is the squared falloff: radius 0 gives 1, radius 0.5 gives 0.25, radius 1
                // or more gives 0, so the corners are fully transparent.
                float alpha = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                texture.SetPixel(x, y, new Color(1f, 1f, 1f, alpha * alpha));
            }
        }
        // No mipmaps are updated and the CPU copy is dropped, so the pixels can't be read back
        // afterwards.
        texture.Apply(false, true);
        return texture;
    }

    /// <summary>A generated soft line: white, fading from the middle row to the top and bottom edges.</summary>
    internal static Texture2D SoftLine()
    {
        const int width = 4, size = 64;
        var texture = new Texture2D(width, size, TextureFormat.RGBA32, false) { name = VisualNames.Join("Forge", "soft-line"), wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
        for (int y = 0; y < size; y++)
        {
            // d is 1 at the middle row and 0 at the first and last rows; d = 0.5 stays 0.5 after
            // the curve, while d = 0.25 becomes about 0.156.
            float d = Mathf.Clamp01(1f - Mathf.Abs(y / (size - 1f) * 2f - 1f));
            d = d * d * (3f - 2f * d); // smoothstep the falloff
            for (int x = 0; x < width; x++)
            {
                // All four columns in a row share one alpha, so the line varies only across its
                // height.
                texture.SetPixel(x, y, new Color(1f, 1f, 1f, d));
            }
        }
        texture.Apply(false, true);
        return texture;
    }

    private static bool Load()
    {
        // Liveness is checked, not only nulls; a loss after a successful load is reported.
        if (Alive(_particle) && Alive(_marker) && Alive(_outline) && Alive(_procedural) && Alive(_toonForward)
            && Alive(_toonDeferred) && Alive(_toonOverlay) && Alive(_litCutout))
        {
            return true;
        }
        // After the one attempt, a failed load leaves _particle null and returns quietly; a
        // non-null reference, tested with is not null so Unity's overloaded equality is bypassed,
        // means the load succeeded and something was unloaded later, which is logged once.
        if (_tried)
        {
            if (_particle is not null)
            {
                Plugin.Logger.ErrorOnce("visual-forgevisual-shaders-lost",
                    "ForgeVisual's shaders loaded but one of them has been unloaded since; its sprites, particles, " +
                    "ground marks, beams, outlines, toon and cut-out surfaces are no longer drawn.");
            }
            return false;
        }
        // Set before loading so a throwing or failing attempt is never repeated.
        _tried = true;
        try
        {
            AssetBundle bundle = Assets.LoadBytes("EvtaNix.ForgeCore", "forgevisual-shaders", ShaderBundle.Read());
            if (bundle == null)
            {
                // A null bundle returns without logging here; the fields are still all null.
                return false;
            }
            _particle = Asset<Shader>(ShaderBundle.ParticleAsset, bundle);
            _marker = Asset<Shader>(ShaderBundle.MarkerAsset, bundle);
            _outline = Asset<Shader>(ShaderBundle.OutlineAsset, bundle);
            _procedural = Asset<Shader>(ShaderBundle.ProceduralAsset, bundle);
            _toonForward = Asset<Shader>(ShaderBundle.ToonForwardAsset, bundle);
            _toonDeferred = Asset<Shader>(ShaderBundle.ToonDeferredAsset, bundle);
            _toonOverlay = Asset<Shader>(ShaderBundle.ToonOverlayAsset, bundle);
            _litCutout = Asset<Shader>(ShaderBundle.LitCutoutAsset, bundle);
            var shaders = new[] { _particle, _marker, _outline, _procedural, _toonForward, _toonDeferred, _toonOverlay, _litCutout };
            // Any missing asset discards all eight, so the properties never see a partial set.
            if (Array.Exists(shaders, shader => shader == null))
            {
                Forget();
                return false;
            }
            // A shader that cannot run on this graphics device drops the whole set with a single
            // error.
            if (Array.Exists(shaders, shader => !shader.isSupported))
            {
                Plugin.Logger.Error("visual-forgevisuals-shaders-are-not-supported",
                    "ForgeVisual's shaders are not supported on this device; its sprites, particles, ground marks, beams, outlines, toon and cut-out surfaces are not drawn.");
                Forget();
                return false;
            }
            Plugin.Notice("visual-forgevisual-shaders-loaded source " + ShaderBundle.SourceSha256.Substring(0, 12));
            return true;
        }
        catch (Exception e)
        {
            Plugin.Logger.Error("visual-forgevisuals-shaders-could-not-be-loaded",
                "ForgeVisual's shaders could not be loaded; its sprites, particles, ground marks, beams, outlines, toon and cut-out surfaces are not drawn: " + e);
            Forget();
            return false;
        }
    }

    /// <summary>
    /// Alive only if the reference passes Unity's null check and its native object has not been
    /// collected.
    /// </summary>
    private static bool Alive(Shader shader) => shader != null && !shader.WasCollected;

    private static void Forget()
    {
        // Clears all eight together, which keeps the is-not-null test on _particle a sign of an
        // earlier successful load.
        _particle = _marker = _outline = _procedural = null;
        _toonForward = _toonDeferred = _toonOverlay = _litCutout = null;
    }

    /// <summary>One asset from the bundle.</summary>
    private static T Asset<T>(string asset, AssetBundle bundle) where T : UnityEngine.Object
        => Assets.Get<T>("EvtaNix.ForgeCore", bundle, asset);
}
