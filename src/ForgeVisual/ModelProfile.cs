using System.Text.Json;

namespace ForgeVisual;

/// <summary>
/// The model bundle's own account of what is in it: which prefabs, which surfaces, which renderer draws which, and which textures it pins. Read strictly:
/// a profile that breaks a rule is refused whole.
/// </summary>
internal sealed class ModelProfile
{
    /// <summary>
    /// The asset the profile is read from.
    /// </summary>
    internal const string AssetName = "ordnance-profile";
    /// <summary>
    /// A profile whose format differs is refused rather than read.
    /// </summary>
    internal const int Format = 1;

    internal IReadOnlyList<Prefab> Prefabs { get; }

    internal IReadOnlyList<Surface> Surfaces { get; }

    /// <summary>The texture names the bundle pins.</summary>
    internal IReadOnlyList<string> Textures { get; }

    private ModelProfile(Document d)
    {
        Prefabs = d.prefabs;
        Surfaces = d.surfaces;
        Textures = d.textures;
    }

    /// <summary>Strict; null means refused, with <paramref name="why"/> the one sentence.</summary>
    internal static ModelProfile? Read(string json, out string why)
    {
        // Meaningful only when null is returned.
        why = null!;
        Document? d;
        try
        {
            // System.Text.Json matches property names case-sensitively by default, so the JSON
            // keys must be exactly the lowercase names below.
            d = JsonSerializer.Deserialize<Document>(json);
        }
        catch (JsonException e)
        {
            why = "the profile is not valid JSON: " + e.Message;
            return null;
        }

        // The JSON literal null deserializes to null.
        if (d is null)
        {
            why = "the profile is empty";
            return null;
        }

        if (d.format != Format)
        {
            why = "profile format " + d.format + " is not " + Format + "; rebuild the bundle";
            return null;
        }

        var keys = new HashSet<string>(StringComparer.Ordinal);
        // Surfaces are checked first, because prefab renderers are checked against this key set.
        foreach (var s in d.surfaces)
        {
            if (s is null || s.key.Length == 0)
            {
                why = "a surface has no key";
                return null;
            }

            // Ordinal comparison: keys that differ only in case are distinct.
            if (!keys.Add(s.key))
            {
                why = "surface " + s.key + " is listed twice";
                return null;
            }

            if (s.albedo.Length == 0 || s.metallic.Length == 0)
            {
                why = "surface " + s.key + " lacks its albedo or metallic map";
                return null;
            }
        }

        var prefabs = new HashSet<string>(StringComparer.Ordinal);
        foreach (var p in d.prefabs)
        {
            if (p is null || p.name.Length == 0)
            {
                why = "a prefab has no name";
                return null;
            }

            // The core library's naming rules apply, and its sentence is passed through unchanged.
            string? itemWhy = VisualNames.CheckItem(p.name);
            if (itemWhy is not null)
            {
                why = itemWhy;
                return null;
            }

            if (!prefabs.Add(p.name))
            {
                why = "prefab " + p.name + " is listed twice";
                return null;
            }

            foreach (var r in p.renderers)
            {
                // Every surface a renderer names must be a listed key. A renderer that names none
                // passes.
                foreach (var s in r.surfaces)
                {
                    if (!keys.Contains(s))
                    {
                        why = "prefab " + p.name + " renderer " + r.name + " names the unknown surface " + s;
                        return null;
                    }
                }
            }
        }

        // Textures follow the same item rules and ordinal duplicate check as prefab names.
        var textures = new HashSet<string>(StringComparer.Ordinal);
        foreach (string t in d.textures)
        {
            string? itemWhy = VisualNames.CheckItem(t);
            if (itemWhy is not null)
            {
                why = itemWhy;
                return null;
            }

            if (!textures.Add(t))
            {
                why = "texture " + t + " is listed twice";
                return null;
            }
        }

        // Reached only when every rule has passed.
        return new ModelProfile(d);
    }

    /// <summary>A surface may omit its normal map, never its albedo or metallic maps.</summary>
    internal sealed class Surface
    {
        public string key { get; set; } = "";

        public string albedo { get; set; } = "";

        public string metallic { get; set; } = "";

        public string normal { get; set; } = "";

        public string emission { get; set; } = "";

        /// <summary>The emission's colour; a surface is emissive only with an emission map and exactly three floats here.</summary>
        public float[] emissionColor { get; set; } = Array.Empty<float>();

        /// <summary>
        /// A surface lacking either an emission map or three colour floats is simply not emissive.
        /// It is not refused.
        /// </summary>
        internal bool Emissive => emission.Length != 0 && emissionColor.Length == 3;
    }

    internal sealed class RendererEntry
    {
        public string name { get; set; } = "";

        /// <summary>Material i of the renderer wears the surface named here.</summary>
        public string[] surfaces { get; set; } = Array.Empty<string>();
    }

    internal sealed class Prefab
    {
        public string name { get; set; } = "";

        public RendererEntry[] renderers { get; set; } = Array.Empty<RendererEntry>();

        /// <summary>Named local positions the prefab asks a mod to attach things to (a muzzle); the library says nothing about what hangs at one.</summary>
        public string[] anchors { get; set; } = Array.Empty<string>();
    }

    /// <summary>Unknown keys are ignored, so a newer bundle's extra data never refuses an older library's read (format changes).</summary>
    private sealed class Document
    {
        /// <summary>
        /// A missing format reads as 0, which the format check refuses.
        /// </summary>
        public int format { get; set; }

        public Prefab[] prefabs { get; set; } = Array.Empty<Prefab>();

        public Surface[] surfaces { get; set; } = Array.Empty<Surface>();

        public string[] textures { get; set; } = Array.Empty<string>();
    }
}
