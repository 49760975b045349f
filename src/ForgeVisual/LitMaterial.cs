using Player;
using UnityEngine;
using UnityEngine.Rendering;

namespace ForgeVisual;

/// <summary>
/// Builds materials on the game's own shaders: the gear shader for lit props and the glass shader for panes.
/// </summary>
public static class LitMaterial
{
    /// <summary>
    /// Name looked up through Shaders.Find; Create gives up with a reason when it is not loaded.
    /// </summary>
    public const string ShaderName = "Cell/Player/CustomGearShader";
    public const string GlassShaderName = "GTFO/Glass";

    private static readonly int MainTex = Shader.PropertyToID("_MainTex");
    private static readonly int MetallicMap = Shader.PropertyToID("_MetallicGlossMap");
    private static readonly int ShadingType = Shader.PropertyToID("_ShadingType");
    private static readonly int IsGear = Shader.PropertyToID("_IsCustomGearMaterial");
    private static readonly int Cutoff = Shader.PropertyToID("_Cutoff");
    private static readonly int BumpMap = Shader.PropertyToID("_BumpMap");
    private static readonly int UseNormalMap = Shader.PropertyToID("_UseNormalMap");
    private static readonly int SupportsFps = Shader.PropertyToID("_SupportsFPSRendering");
    private static readonly string FpsKeyword = PlayerBackpackManager.ENABLE_FPS_RENDERING;

    /// <param name="cutout">Alpha-tested: uses the cut-out shader, the given cutoff and the alpha-test render queue.</param>
    public static Material Create(string name, Texture albedo, Texture metallicSmooth, bool cutout, float cutoff, out string why)
    {
        why = null;
        // Failure comes back as null with a reason in why rather than an exception; why stays null
        // on success.
        Shader gear = Shaders.Find(ShaderName);
        if (gear == null)
        {
            why = "the game's gear shader is not loaded yet";
            return null;
        }

        // A cut-out material uses its own shader rather than the gear shader.
        Shader shader = gear;
        if (cutout)
        {
            shader = Shaders.LitCutout;
            if (shader == null)
            {
                why = "ForgeVisual's cut-out shader could not be loaded (logged)";
                return null;
            }
        }

        Material material = new Material(shader);
        material.name = name;
        if (cutout)
        {
            // 2450 is the alpha-test queue.
            material.SetFloat(Cutoff, cutoff);
            material.renderQueue = 2450;
        }
        material.SetTexture(MainTex, albedo);
        material.SetTexture(MetallicMap, metallicSmooth);
        // Both values are set on every material, cut-out ones included.
        material.SetFloat(ShadingType, 4);
        material.SetFloat(IsGear, 1);
        return material;
    }

    /// <summary>
    /// A transparent material on the game's glass shader, tinted with <paramref name="tint"/>.
    /// Returns null if that shader is not loaded.
    /// </summary>
    public static Material Glass(string name, Color tint)
    {
        Shader shader = Shaders.Find(GlassShaderName);
        if (shader == null)
        {
            return null;
        }

        Material material = new Material(shader);
        // The opacity map (`_MainTex`) is deliberately left unset; the tint alone colours the glass.
        material.name = name;
        material.color = tint;
        // 3000 is the transparent queue, so the glass draws after opaque geometry.
        material.renderQueue = 3000;

        // Lets the glass draw in first-person rendering as well.
        material.SetFloat(SupportsFps, 1);
        material.SetFloat("_Smoothness", 0.1f);
        material.SetFloat("_Metallic", 0);
        material.SetFloat("_FresnelAlpha", 0);
        return material;
    }

    /// <summary>
    /// A copy of a world material with first-person rendering switched on.
    /// </summary>
    public static Material FirstPersonCopy(Material world)
    {
        // The copy constructor carries over the source's properties and keywords, so only the
        // first-person switch differs.
        Material copy = new Material(world);
        copy.name = world.name + " (first person)";
        SetFirstPerson(copy, true);
        return copy;
    }

    /// <summary>Switch first-person rendering on or off for one material.</summary>
    public static void SetFirstPerson(Material material, bool on)
    {
        // The property is 1 in both states; only the keyword changes, and the keyword is what
        // IsFirstPerson reads.
        material.SetFloat(SupportsFps, 1);
        if (on) material.EnableKeyword(FpsKeyword);
        else material.DisableKeyword(FpsKeyword);
    }

    public static bool IsFirstPerson(Material material) => material.IsKeywordEnabled(FpsKeyword);

    /// <summary>
    /// Keyed by the source's native pointer. In both caches the first slot holds the source and the
    /// second holds the kept copy, whichever direction the copy goes.
    /// </summary>
    private static readonly Dictionary<nint, (Material World, Material FirstPerson)> WorldCopies = new();
    private static readonly Dictionary<nint, (Material World, Material FirstPerson)> FirstPersonCopies = new();

    internal static Material ForWorld(Material material)
    {
        // A material without the keyword is already fit for the world and is handed back as is,
        // with no copy made.
        if (!IsFirstPerson(material))
        {
            return material;
        }
        // A kept copy of the source with first-person rendering switched off.
        return KeptCopy(WorldCopies, material, source =>
        {
            var copy = new Material(source);
            copy.name = source.name + " (world)";
            copy.DisableKeyword(FpsKeyword);
            return copy;
        });
    }

    /// <summary>Retire the kept copies whose source has been destroyed.</summary>
    internal static void SweepDead()
    {
        Sweep(WorldCopies);
        Sweep(FirstPersonCopies);
    }

    private static void Sweep(Dictionary<nint, (Material World, Material FirstPerson)> cache)
    {
        List<nint> dead = null;
        foreach ((nint key, var pair) in cache)
        {
            // An entry is dead once its source is destroyed; Unity's == null is true for a
            // destroyed object.
            if (pair.World == null) (dead ??= new()).Add(key);
        }
        if (dead == null)
        {
            return;
        }
        // Removal happens after the scan because a dictionary cannot change while it is
        // enumerated.
        foreach (nint key in dead)
        {
            Material kept = cache[key].FirstPerson;
            cache.Remove(key);
            if (kept != null) UnityEngine.Object.Destroy(kept);
        }
    }

    /// <summary>
    /// Null in, null out, with nothing cached.
    /// </summary>
    public static Material FirstPerson(Material world) => world == null ? null : KeptCopy(FirstPersonCopies, world, FirstPersonCopy);

    /// <summary>
    /// Hand back the kept copy for `source`, making one only when there isn't a live one.
    /// </summary>
    /// <remarks>
    /// A kept copy whose source is gone is destroyed before its replacement is made.
    /// </remarks>
    internal static Material KeptCopy(Dictionary<nint, (Material World, Material FirstPerson)> cache, Material source, Func<Material, Material> make)
    {
        bool had = cache.TryGetValue(source.Pointer, out var pair);
        // An entry is reused only while both its source and its copy are alive.
        if (had && pair.World != null && pair.FirstPerson != null)
        {
            return pair.FirstPerson;
        }
        if (had && pair.FirstPerson != null)
        {
            // The recorded source is gone, so its copy would otherwise be orphaned.
            UnityEngine.Object.Destroy(pair.FirstPerson);
        }
        Material kept = ForgeCore.Assets.Keep(make(source));
        // The entry is overwritten, so at most one copy is kept per source pointer.
        cache[source.Pointer] = (source, kept);
        return kept;
    }

    public static void SetRelief(Material material, Texture normal)
    {
        material.SetTexture(BumpMap, normal);
        // The flag is set only where the shader declares it.
        if (material.HasProperty(UseNormalMap))
        {
            material.SetFloat(UseNormalMap, 1);
        }
    }

}
