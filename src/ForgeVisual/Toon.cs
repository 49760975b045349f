using System.Collections.Generic;
using UnityEngine;

namespace ForgeVisual;

/// <summary>
/// A weapon dressed with a toon shader: the game's surface, re-lit in flat bands of its own colour.
/// </summary>
public static class Toon
{
    private const string AlphaTest = "_ALPHATEST_ON";

    /// <summary>
    /// Property IDs are resolved once, so per-material calls skip the string lookup.
    /// </summary>
    private static readonly int MainTex = Shader.PropertyToID("_MainTex");
    private static readonly int BumpMap = Shader.PropertyToID("_BumpMap");
    private static readonly int UseNormalMap = Shader.PropertyToID("_UseNormalMap");
    private static readonly int Cutoff = Shader.PropertyToID("_Cutoff");
    private static readonly int MetallicGlossMap = Shader.PropertyToID("_MetallicGlossMap");
    private static readonly int OutlineNormals = Shader.PropertyToID("_OutlineNormals");

    // null when the lighting's shader is not loaded.
    public static Material? Create(ToonLighting lighting, string name)
    {
        // Any lighting other than Forward takes the deferred shader.
        var shader = lighting == ToonLighting.Forward ? Shaders.ToonForward : Shaders.ToonDeferred;
        if (shader == null)
        {
            return null;
        }

        return new Material(shader) { name = name };
    }

    /// <summary>The toon copy, read off the game's own material.</summary>
    public static Material? From(Material lit, ToonLighting lighting)
    {
        var toon = Create(lighting, lit.name + " (toon)");
        if (toon == null)
        {
            return null;
        }

        if (lit.HasProperty(MainTex))
        {
            toon.SetTexture(MainTex, lit.GetTexture(MainTex));
        }

        // The normal-map switch is turned on only when the lit material really has a bump texture.
        // Otherwise it stays at the shader's default.
        var bump = lit.HasProperty(BumpMap) ? lit.GetTexture(BumpMap) : null;
        if (bump != null)
        {
            toon.SetTexture(BumpMap, bump);
            toon.SetFloat(UseNormalMap, 1f);
        }

        var gloss = lit.HasProperty(MetallicGlossMap) ? lit.GetTexture(MetallicGlossMap) : null;
        if (gloss != null)
        {
            toon.SetTexture(MetallicGlossMap, gloss);
        }

        if (lit.HasProperty(OutlineNormals))
        {
            toon.SetFloat(OutlineNormals, lit.GetFloat(OutlineNormals));
        }

        Glow.Preserve(lit, toon);

        if (LitMaterial.IsFirstPerson(lit))
        {
            LitMaterial.SetFirstPerson(toon, true);
        }

        // A cutout lit material keeps its cutoff and the alpha-test keyword. Queue 2450 is Unity's
        // AlphaTest queue, so the cut edges match the lit look.
        if (lit.HasProperty(Cutoff))
        {
            toon.SetFloat(Cutoff, lit.GetFloat(Cutoff));
            toon.EnableKeyword(AlphaTest);
            toon.renderQueue = 2450;
        }

        return toon;
    }

    /// <summary>
    /// Applies a weapon's toon tunables to one dressed material: each name maps to the property "_Name".
    /// One value sets a float, three or four set a colour (alpha 1 when only three are given).
    /// </summary>
    /// <remarks>
    /// Returns the names it could not place - a name that has no property on the material, or a parameter
    /// whose count fits neither form - so the caller can warn once. An empty list is the success.
    /// </remarks>
    public static List<string> Apply(Material toon,
        IReadOnlyDictionary<string, float[]>? parameters)
    {
        var unknown = new List<string>();
        if (parameters == null)
        {
            return unknown;
        }

        foreach (var (name, values) in parameters)
        {
            // The first letter is upper-cased and an underscore is prefixed: "rimWidth" becomes
            // "_RimWidth". An empty name maps to nothing and is reported as unknown.
            var property = name.Length == 0
                ? ""
                : "_" + char.ToUpperInvariant(name[0]) + name.Substring(1);
            if (property.Length == 0 || !toon.HasProperty(property))
            {
                unknown.Add(name);
                continue;
            }

            // A one-value array sets a float even when the property is a colour. The material's
            // own property type is not checked.
            if (values.Length == 1)
            {
                toon.SetFloat(property, values[0]);
            }
            else if (values.Length is 3 or 4)
            {
                toon.SetColor(property, new Color(
                    values[0], values[1], values[2], values.Length == 4 ? values[3] : 1f));
            }
            else
            {
                // Any other count: neither one float nor 3-4 colour channels.
                unknown.Add(name);
            }
        }

        return unknown;
    }

    /// <summary>The deferred copy's outline partner: the overlay shader with the deferred copy's properties and keywords.</summary>
    public static Material? Overlay(Material deferred)
    {
        var shader = Shaders.ToonOverlay;
        if (shader == null)
        {
            return null;
        }

        var overlay = new Material(shader) { name = deferred.name + " (toon overlay)" };
        overlay.CopyPropertiesFromMaterial(deferred);
        // Keywords are assigned as well, so the overlay takes the same variants as the deferred
        // copy, such as the alpha test.
        overlay.shaderKeywords = deferred.shaderKeywords;
        return overlay;
    }

    /// <summary>The shared overlay material for the slots that carry no toon.</summary>
    /// <remarks>
    /// One material for every toon renderer, created once and kept until it is collected.
    /// </remarks>
    internal static Material? Nothing()
    {
        // A material whose native side was collected is rebuilt rather than returned.
        if (_nothing != null && !_nothing.WasCollected)
        {
            return _nothing;
        }

        var shader = Shaders.LitCutout;
        if (shader == null)
        {
            return null;
        }

        _nothing = new Material(shader)
        {
            name = "ForgeVisual toon overlay (no toon)",
            // Unsaved, and off the inspector.
            hideFlags = HideFlags.HideAndDontSave,
        };
        // Every alpha lies in 0 to 1, below this cutoff, so every pixel is clipped. That is how
        // this overlay draws nothing.
        _nothing.SetFloat(Cutoff, 2f);
        return _nothing;
    }

    private static Material? _nothing;
}
