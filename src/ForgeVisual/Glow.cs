using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.Rendering;

namespace ForgeVisual;

/// <summary>
/// Glow for a model or effect: make a renderer's materials <i>emissive</i>
/// and set their colour.
///
/// Emission is a property of the <i>material</i>, not of the object that wears
/// it. Writing glow into a shared material would light every other thing
/// wearing it, so <see cref="For"/> works on its own copies
/// (<c>new Material(source)</c>) and puts the originals back on dispose.
///
/// Two schemes are written: the standard <c>_EmissionColor</c> with its
/// <c>_EMISSION</c> keyword, and the game's <c>_EmissiveColor</c> with its
/// <c>_EnableEmissive</c> switch and <c>ENABLE_EMISSIVE</c> keyword (on the
/// cell surface shader the <c>ENABLE_SELF_ILLUM</c> keyword instead).
/// </summary>
public static class Glow
{
    public const string SurfaceShader = "Cell/CellSurface/Default";

    internal const string EmissionColorName = "_EmissionColor";
    public const string EmissiveColorName = "_EmissiveColor";

    /// <summary>
    /// Dividing by 0.02 multiplies by 50, the surface shader's emission factor.
    /// </summary>
    public const float SurfaceEmissionPerBrightness = 0.02f;

    const string EmissionKeyword = "_EMISSION";
    const string EmissiveKeyword = "ENABLE_EMISSIVE";
    const string SelfIllumKeyword = "ENABLE_SELF_ILLUM";

    internal static readonly int EmissiveColor = Shader.PropertyToID(EmissiveColorName);
    internal static readonly int EmissiveMap = Shader.PropertyToID("_EmissiveMap");
    static readonly int EmissionColor = Shader.PropertyToID(EmissionColorName);
    static readonly int EmissionMap = Shader.PropertyToID("_EmissionMap");
    internal static readonly int EnableEmissive = Shader.PropertyToID("_EnableEmissive");

    /// <summary>
    /// Filled lazily and never cleared: one entry per shader instance id and property name.
    /// </summary>
    static readonly Dictionary<(int Shader, string Property), bool> HdrProperties = new();

    /// <summary>
    /// Glow for one renderer. <see cref="GlowMode.Lit"/> uses only materials
    /// that have their own emission map, which shapes the glow.
    /// <see cref="GlowMode.Whole"/> gives each material a white emission map,
    /// so it glows all over. Null when the renderer has no material that can
    /// glow in the requested mode, with the reason logged.
    /// </summary>
    public static GlowHandle? For(Renderer renderer, GlowMode mode = GlowMode.Lit)
    {
        // WasCollected means the native object behind the wrapper is gone; it is treated like
        // null.
        if (renderer == null || renderer.WasCollected) throw new ArgumentNullException(nameof(renderer));
        return Build(new[] { renderer }, mode, renderer.name);
    }

    /// <summary>
    /// Glow for every renderer under <paramref name="root"/> at once, which
    /// is how a spawned model glows as one thing and answers
    /// to one colour. Sub-models too: their renderers are children.
    /// </summary>
    public static GlowHandle? For(GameObject root, GlowMode mode = GlowMode.Lit)
    {
        if (root == null || root.WasCollected) throw new ArgumentNullException(nameof(root));
        // The true argument includes inactive children, so parts that are currently hidden also
        // glow.
        return Build(root.GetComponentsInChildren<Renderer>(true), mode, root.name);
    }

    static GlowHandle? Build(IList<Renderer> renderers, GlowMode mode, string what)
    {
        var glow = new List<Material>();
        var owners = new List<(Renderer Renderer, Material[] Original)>();
        foreach (var renderer in renderers)
        {
            if (renderer == null || renderer.WasCollected) continue;
            // Unity's sharedMaterials getter returns a new array. Editing it changes nothing until
            // it is assigned back; originals keeps them for restoring.
            var slots = renderer.sharedMaterials;
            var originals = new Material[slots.Length];
            var changed = false;
            for (var i = 0; i < slots.Length; i++)
            {
                var source = slots[i];
                originals[i] = source;
                // Only materials with the game's _EmissiveColor qualify; _EmissionColor alone is
                // not enough.
                if (source == null || !source.HasProperty(EmissiveColor)) continue;
                // A material without its own emission map cannot shine
                // lit-only, so it is left out rather than dressed pointlessly.
                var textured = source.HasProperty(EmissiveMap) && source.GetTexture(EmissiveMap) != null;
                if (mode == GlowMode.Lit && !textured) continue;
                var material = new Material(source);
                material.name = source.name + " (glow)";
                // Glowing all over uses a white emission map, so the colour
                // is not shaped by whatever map the material had.
                if (mode == GlowMode.Whole)
                {
                    // In Lit mode the copy keeps its source's keyword and switch state; only Whole
                    // forces emission on.
                    material.SetTexture(EmissiveMap, SolidTextures.White);
                    if (material.HasProperty(EnableEmissive)) material.SetFloat(EnableEmissive, 1f);
                    material.EnableKeyword(IsSurface(material) ? SelfIllumKeyword : EmissiveKeyword);
                }
                glow.Add(material);
                slots[i] = material;
                changed = true;
            }
            // Renderers with no glowing material are neither reassigned nor recorded, so Dispose
            // leaves them alone.
            if (!changed) continue;
            renderer.sharedMaterials = slots;
            owners.Add((renderer, originals));
        }
        // Nothing was replaced at this point, so returning null leaves every renderer as it was.
        if (glow.Count == 0)
        {
            Plugin.Logger.ErrorOnce("visual-glow-has-no-material", $"ForgeVisual glow: {what} has no material that can glow{(mode == GlowMode.Lit ? " (none has an emission map)" : "")}.");
            return null;
        }
        return new GlowHandle(glow.ToArray(), owners.ToArray());
    }

    /// <summary>The surface shader which multiplies emission by baked lighting.</summary>
    public static bool IsSurface(Material material) =>
        material.shader != null && material.shader.name == SurfaceShader;

    /// <summary>
    /// Whether a shader's property stores HDR colour instead of sRGB. The
    /// result is cached per shader; an absent property or shader counts as
    /// not HDR.
    /// </summary>
    public static bool IsHdr(Material material, string property)
    {
        var shader = material.shader;
        if (shader == null) return false;
        var key = (shader.GetInstanceID(), property);
        if (!HdrProperties.TryGetValue(key, out var hdr))
            HdrProperties[key] = hdr =
                shader.FindPropertyIndex(property) is var index and >= 0 &&
                (shader.GetPropertyFlags(index) & ShaderPropertyFlags.HDR) != 0;
        return hdr;
    }

    public static Color Value(Material material, string property, Color srgb, float gain)
    {
        var hdr = IsHdr(material, property);
        var result = new Color(
            ColourSpace.Glow(srgb.r, gain, hdr),
            ColourSpace.Glow(srgb.g, gain, hdr),
            ColourSpace.Glow(srgb.b, gain, hdr),
            srgb.a);
        // A gain large enough to overflow the colour throws here instead of writing an infinite
        // colour.
        return float.IsFinite(result.r) && float.IsFinite(result.g) && float.IsFinite(result.b)
            ? result
            : throw new InvalidOperationException("model-appearance-colour-range");
    }

    /// <summary>
    /// Switches a material to emit <paramref name="emission"/>. An optional
    /// <paramref name="map"/> shapes the emission; without one the colour
    /// shines evenly over the whole material.
    /// </summary>
    public static void Write(Material material, Color emission, Texture? map = null) =>
        Write(material, emission, emission, map);

    /// <summary>
    /// Switches a material to emit an sRGB colour raised by
    /// <paramref name="gain"/>, in the colour space each property stores.
    /// </summary>
    public static void Write(Material material, Color srgb, float gain, Texture? map = null) =>
        Write(material, Value(material, EmissionColorName, srgb, gain),
            Value(material, EmissiveColorName, srgb, gain), map);

    /// <summary>
    /// Each scheme gets the colour meant for its own colour space. A null map becomes solid white,
    /// so the colour shines evenly. A material with neither scheme throws.
    /// </summary>
    static void Write(Material material, Color standard, Color game, Texture? map)
    {
        var wrote = false;
        if (material.HasProperty(EmissionColor))
        {
            material.SetColor(EmissionColor, standard);
            if (material.HasProperty(EmissionMap))
                material.SetTexture(EmissionMap, map ?? SolidTextures.White);
            material.EnableKeyword(EmissionKeyword);
            wrote = true;
        }
        if (material.HasProperty(EmissiveColor))
        {
            material.SetColor(EmissiveColor, game);
            if (material.HasProperty(EmissiveMap))
                material.SetTexture(EmissiveMap, map ?? SolidTextures.White);
            if (material.HasProperty(EnableEmissive)) material.SetFloat(EnableEmissive, 1f);
            // The cell surface shader lights only through the
            // self-illumination keyword.
            material.EnableKeyword(IsSurface(material) ? SelfIllumKeyword : EmissiveKeyword);
            wrote = true;
        }
        if (!wrote) throw new InvalidOperationException("model-glow-unsupported");
    }

    /// <summary>
    /// Changes the colour of a material already written by <see cref="Write"/>:
    /// the per-frame path, so it touches no keyword or texture.
    /// </summary>
    public static void SetColour(Material material, Color emission)
    {
        // Both properties get the same value, with no per-property colour-space conversion.
        if (material.HasProperty(EmissiveColor)) material.SetColor(EmissiveColor, emission);
        if (material.HasProperty(EmissionColor)) material.SetColor(EmissionColor, emission);
    }

    /// <summary>
    /// Switches glow back off: the keywords and the enable switch only, so the
    /// colour and texture the material carried underneath stay as they are.
    /// </summary>
    public static void Clear(Material material)
    {
        // Only switches are turned off; disabling a keyword that was never enabled has no effect.
        material.DisableKeyword(EmissionKeyword);
        if (material.HasProperty(EnableEmissive)) material.SetFloat(EnableEmissive, 0f);
        // The cell surface shader uses the self-illumination keyword.
        material.DisableKeyword(IsSurface(material) ? SelfIllumKeyword : EmissiveKeyword);
    }

    /// <summary>
    /// Carries the original shader's emission colour and enable state onto its settled clone.
    /// </summary>
    public static void Preserve(Material source, Material target)
    {
        Color color;
        Texture? map;
        bool sourceHdr;
        // The standard scheme wins when its keyword is on. The game scheme needs its keyword and
        // an enable switch that is not 0, and an absent switch counts as on. A source that does
        // not emit leaves the target untouched.
        if (source.HasProperty(EmissionColor) && source.IsKeywordEnabled(EmissionKeyword))
        {
            color = source.GetColor(EmissionColor);
            map = source.HasProperty(EmissionMap) ? source.GetTexture(EmissionMap) : null;
            sourceHdr = IsHdr(source, EmissionColorName);
        }
        else if (source.HasProperty(EmissiveColor) &&
            (source.IsKeywordEnabled(EmissiveKeyword) || source.IsKeywordEnabled(SelfIllumKeyword)) &&
            (!source.HasProperty(EnableEmissive) || source.GetFloat(EnableEmissive) != 0))
        {
            color = source.GetColor(EmissiveColor);
            map = source.HasProperty(EmissiveMap) ? source.GetTexture(EmissiveMap) : null;
            sourceHdr = IsHdr(source, EmissiveColorName);
        }
        else return;
        var targetEmission = target.HasProperty(EmissionColor);
        // The target prefers the standard scheme when it has both.
        var property = targetEmission ? EmissionColor : EmissiveColor;
        var mapProperty = targetEmission ? EmissionMap : EmissiveMap;
        if (!target.HasProperty(property)) throw new InvalidOperationException("model-surface-emission-unavailable");
        var targetHdr = IsHdr(target, targetEmission ? EmissionColorName : EmissiveColorName);
        // The two shaders can use different property colour spaces. Preserve the state, not
        // only the property name: a value read from sRGB must not be misinterpreted as HDR.
        if (sourceHdr && !targetHdr)
            color = new Color(ColourSpace.ToSrgb(color.r), ColourSpace.ToSrgb(color.g), ColourSpace.ToSrgb(color.b), color.a);
        else if (!sourceHdr && targetHdr)
            color = new Color(ColourSpace.ToLinear(color.r), ColourSpace.ToLinear(color.g), ColourSpace.ToLinear(color.b), color.a);
        // The surface shader multiplies its emission by 50, so the raw value
        // would leave a settled copy fifty times dimmer than the original.
        if (targetEmission && IsSurface(source))
            color = new Color(
                color.r / SurfaceEmissionPerBrightness,
                color.g / SurfaceEmissionPerBrightness,
                color.b / SurfaceEmissionPerBrightness,
                color.a);
        target.SetColor(property, color);
        if (target.HasProperty(mapProperty)) target.SetTexture(mapProperty, map ?? SolidTextures.White);
        if (target.HasProperty(EnableEmissive)) target.SetFloat(EnableEmissive, 1f);
        target.EnableKeyword(targetEmission ? EmissionKeyword : IsSurface(target) ? SelfIllumKeyword : EmissiveKeyword);
    }
}

/// <summary>
/// What one <see cref="Glow.For"/> call produced: kept so the colour can
/// change and so the materials can stop glowing. <see cref="Dispose"/>
/// restores the original materials and destroys the copies.
/// </summary>
public sealed class GlowHandle : IDisposable
{
    readonly Material?[] _materials;
    readonly bool[] _hdr;
    readonly (Renderer Renderer, Material[] Original)[] _owners;

    internal GlowHandle(Material[] materials, (Renderer, Material[])[] owners)
    {
        _materials = materials;
        // HDR is decided once per material and only for _EmissiveColor, the only property Set
        // writes.
        _hdr = System.Array.ConvertAll(materials, material =>
            Glow.IsHdr(material, Glow.EmissiveColorName));
        _owners = owners;
    }

    /// <summary>The colour the materials were last set to (all zero until any).</summary>
    public Color Colour { get; private set; }

    /// <summary>How many materials glow.</summary>
    public int Materials => _materials.Length;

    /// <summary>Sets the HDR emission colour; linear per-channel intensity above 1.</summary>
    public void Set(Color hdr)
    {
        Colour = hdr;
        // Materials whose property is not HDR get the sRGB conversion of the same colour.
        var srgb = new Color(ColourSpace.ToSrgb(hdr.r), ColourSpace.ToSrgb(hdr.g), ColourSpace.ToSrgb(hdr.b), hdr.a);
        for (var i = 0; i < _materials.Length; i++)
        {
            var material = _materials[i];
            if (material != null && !material.WasCollected)
                material.SetColor(Glow.EmissiveColor, _hdr[i] ? hdr : srgb);
        }
    }

    public void Dispose()
    {
        // Originals go back onto the renderers before the copies are destroyed, so no renderer
        // keeps wearing a destroyed material.
        foreach (var (renderer, original) in _owners)
            if (renderer != null && !renderer.WasCollected) renderer.sharedMaterials = original;
        foreach (var material in _materials)
            if (material != null && !material.WasCollected) UnityEngine.Object.Destroy(material);
    }
}
