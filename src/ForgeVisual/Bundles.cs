using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using ForgeCore;
using UnityEngine;

namespace ForgeVisual;

/// <summary>Asset bundles, registered through ForgeVisual under a pack name that only one mod may hold.</summary>
public static class Bundles
{
    /// <summary>
    /// Pack names are compared ignoring case, so "Gear" and "gear" are the same pack, and only one
    /// mod can hold it.
    /// </summary>
    private static readonly Dictionary<string, BundleHandle> Packs = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Registers a bundle from a file. <c>path</c> is resolved where it is relative.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static BundleHandle Register(string modId, string pack, string path)
    {
        if (string.IsNullOrEmpty(path)) return Fail(modId, pack, "no bundle path was given");
        if (!Path.IsPathRooted(path))
        {
            // GetCallingAssembly is only reliable because Register is NoInlining. A relative path
            // then resolves beside the calling mod's assembly. If no folder is found, the path
            // stays as given.
            var folder = Path.GetDirectoryName(Assembly.GetCallingAssembly().Location);
            if (folder != null) path = Path.Combine(folder, path);
        }
        // The name is checked before the bundle is opened, so a refused pack never loads its file.
        var reason = Refuse(modId, pack);
        if (reason != null) return Fail(modId, pack, reason);
        // Assets.Load returns null on failure and logs the cause itself; the message below refers
        // to that log line.
        var bundle = Assets.Load(modId, path);
        return bundle != null ? Adopt(modId, pack, bundle, path) : Fail(modId, pack, $"the bundle {path} could not be loaded (see the error above)");
    }

    /// <summary>Registers a bundle from its bytes.</summary>
    public static BundleHandle RegisterBytes(string modId, string pack, string key, byte[] bytes)
    {
        var reason = Refuse(modId, pack);
        if (reason != null) return Fail(modId, pack, reason);
        var bundle = Assets.LoadBytes(modId, key, bytes);
        return bundle != null ? Adopt(modId, pack, bundle, key) : Fail(modId, pack, $"the embedded bundle {key} could not be loaded (see the error above)");
    }

    /// <summary>Registers ForgeVisual's own bundle.</summary>
    internal static BundleHandle? RegisterBuiltIn(string key, byte[] bytes)
    {
        const string mod = "EvtaNix.ForgeCore";
        // Only this path passes builtIn: true to the name check.
        var reason = Refuse(mod, "Forge", builtIn: true);
        if (reason != null) return Fail(mod, "Forge", reason);
        var bundle = Assets.LoadBytes(mod, key, bytes);
        return bundle != null ? Adopt(mod, "Forge", bundle, key) : Fail(mod, "Forge", $"the embedded bundle {key} could not be loaded (see the error above)");
    }

    /// <summary>Finds an open pack by name.</summary>
    public static bool TryGet(string? pack, out BundleHandle? bundle)
    {
        // Ensure runs even for a null pack. The lookup then uses "" because a Dictionary key may
        // not be null.
        EffectBundle.Ensure(pack);
        return Packs.TryGetValue(pack ?? "", out bundle);
    }

    /// <summary>The names of the bundles open just now.</summary>
    public static IReadOnlyCollection<string> Names => Packs.Keys;

    /// <summary>Whether a pack name is already registered.</summary>
    internal static bool Known(string? pack) => Packs.ContainsKey(pack!);

    /// <summary>Why a pack may not be registered, or <c>null</c> when it may.</summary>
    private static string? Refuse(string? modId, string? pack, bool builtIn = false)
    {
        if (string.IsNullOrEmpty(modId)) return "no mod ID was given";
        var reason = VisualNames.CheckPack(pack, builtIn);
        if (reason != null) return reason;
        // A pack name already taken is refused, and the message names the mod that holds it.
        return Packs.TryGetValue(pack!, out var held) ? $"pack {pack} is already registered by {held.ModId}" : null;
    }

    private static BundleHandle? Adopt(string modId, string pack, AssetBundle bundle, string source)
    {
        ModelProfile? profile = null;
        // A profile is optional, but when "ordnance-profile" is present it must read and parse, or
        // the whole pack is refused.
        if (bundle.Contains("ordnance-profile"))
        {
            var entry = Assets.Get<TextAsset>(modId, bundle, "ordnance-profile");
            if (entry == null) return Fail(modId, pack, "its model profile could not be read");
            profile = ModelProfile.Read(entry.text, out var failure);
            if (profile == null) return Fail(modId, pack, failure!);
        }
        var handle = new BundleHandle(modId, pack, bundle, source, profile);
        // The constructor records problems in Failure instead of throwing. A failed handle is
        // never added, so its pack name stays free.
        if (handle.Failure != null) return Fail(modId, pack, handle.Failure);
        // Add would throw on a duplicate; Refuse has already ruled that out.
        Packs.Add(pack, handle);
        Models.Index(handle);
        return handle;
    }

    private static BundleHandle? Fail(string? modId, string? pack, string why)
    {
        // With no mod ID, the error is logged under ForgeCore's own ID.
        Log.For(string.IsNullOrEmpty(modId) ? "EvtaNix.ForgeCore" : modId!).ErrorOnce("visual-pack-not-registered", $"ForgeVisual pack {pack} was not registered: {why}.");
        return null;
    }
}

/// <summary>An open bundle: the models it builds and its textures. Bundles, their models, their textures and their materials are held for the session.</summary>
public sealed class BundleHandle
{
    /// <summary>
    /// Model lookups ignore case, but _dressing below uses the default comparer, so Dress and Lists
    /// need the exact prefab name.
    /// </summary>
    private readonly Dictionary<string, ModelHandle> _models = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The profile's prefab entries by prefab name.</summary>
    private readonly Dictionary<string, ModelProfile.Prefab> _dressing = new();
    private readonly Dictionary<string, Material> _surfaces = new();
    private readonly Dictionary<string, Texture2D> _textures = new();
    private readonly HashSet<string> _textureNames = new(StringComparer.Ordinal);
    private readonly ModelProfile? _profile;
    private bool _shaderReady;

    internal BundleHandle(string modId, string pack, AssetBundle bundle, string source, ModelProfile? profile)
    {
        ModId = modId;
        Pack = pack;
        Bundle = bundle;
        Source = source;
        _profile = profile;
        if (profile != null)
        {
            foreach (var spec in profile.Prefabs)
            {
                // The first listed prefab missing from the bundle stops construction. Models added
                // before it stay, but the handle is never registered.
                if (!bundle.Contains(spec.name)) { Failure = $"the profile lists the prefab {spec.name} but the bundle has none"; return; }
                // A prefab listed twice, even in different case, makes Add throw.
                _models.Add(spec.name, new ModelHandle(this, VisualNames.Join(pack, spec.name), spec.name));
                _dressing.Add(spec.name, spec);
            }
            // With a profile, these are the only textures TryTexture serves.
            foreach (var name in profile.Textures) _textureNames.Add(name);
            return;
        }
        // A bundle without a profile offers each of its prefabs as a model.
        foreach (var name in bundle.GetAllAssetNames())
        {
            var extension = Path.GetExtension(name);
            // Assets with no extension or ".prefab" are kept; every other file type is skipped.
            if (extension.Length != 0 && !extension.Equals(".prefab", StringComparison.OrdinalIgnoreCase)) continue;
            var item = Path.GetFileNameWithoutExtension(name);
            // Names the item check rejects are skipped. When two assets share a file name, the
            // first one wins.
            if (VisualNames.CheckItem(item) == null && !_models.ContainsKey(item))
                _models.Add(item, new ModelHandle(this, VisualNames.Join(pack, item), name));
        }
    }

    public string ModId { get; }
    public string Pack { get; }

    /// <summary>The open bundle, so a mod can reach anything else packed in it.</summary>
    public AssetBundle Bundle { get; }

    /// <summary>Where the bundle was opened from: its path or its key.</summary>
    public string Source { get; }

    /// <summary>Why the bundle will not serve; <c>null</c> when it serves.</summary>
    internal string? Failure { get; }

    /// <summary>Every model of the bundle.</summary>
    internal IEnumerable<ModelHandle> AllModels => _models.Values;

    /// <summary>An asset of the bundle by name.</summary>
    public T? Get<T>(string name) where T : UnityEngine.Object => Assets.Get<T>(ModId, Bundle, name);

    /// <summary>The model for a prefab by name.</summary>
    public bool TryModel(string prefab, out ModelHandle model) => _models.TryGetValue(prefab, out model!);

    /// <summary>A texture by name; with a profile, only one the profile names.</summary>
    public bool TryTexture(string name, out Texture2D? texture)
    {
        // Without a profile, nothing is cached and each call loads the asset again.
        if (_profile == null) { texture = Bundle.Contains(name) ? Get<Texture2D>(name) : null; return texture != null; }
        if (_textures.TryGetValue(name, out texture)) return true;
        // Only found textures are cached, so a missing name is looked up again on every call.
        if (_textureNames.Contains(name) && Get<Texture2D>(name) is { } found) { _textures[name] = texture = found; return true; }
        return false;
    }

    /// <summary>Whether the game's gear shader the models are dressed with is loaded; always <c>true</c> without a profile.</summary>
    public bool Prepare()
    {
        // Once the shader is found, the flag stays set. A bundle without a profile dresses nothing
        // and needs no shader.
        if (_shaderReady || _profile == null) return true;
        if (Shaders.Find("Cell/Player/CustomGearShader") != null) return _shaderReady = true;
        // ErrorOnce keeps repeated calls before the first level from flooding the log.
        Log.For(ModId).ErrorOnce("visual-pack-games-gear-shader-not-loaded", $"ForgeVisual pack {Pack}: the game's gear shader is not loaded yet; its models show once a level has been built.");
        return false;
    }

    /// <summary>Puts the profile's materials on the renderers of one prefab.</summary>
    internal void Dress(string item, GameObject prefab)
    {
        if (!_dressing.TryGetValue(item, out var spec)) return; // a bundle with no profile keeps the prefab's own materials
        foreach (var entry in spec.renderers)
        {
            var renderer = prefab.transform.Find(entry.name)?.GetComponent<Renderer>();
            // A missing renderer throws here. Dress does not catch it; the caller decides what to
            // do.
            if (renderer == null) throw new InvalidDataException($"the prefab {spec.name} has no renderer {entry.name}");
            var materials = new Material[entry.surfaces.Length];
            for (var i = 0; i < materials.Length; i++) materials[i] = Surface(entry.surfaces[i]);
            // The whole array is assigned at once. The shared materials change the prefab and so
            // every instance made from it.
            renderer.sharedMaterials = new(materials);
        }
    }

    /// <summary>Whether item's dressing keeps a transform: a renderer by its name or an anchor by its. An unknown item lists none.</summary>
    internal bool Lists(string item, Func<string, bool> path)
    {
        if (!_dressing.TryGetValue(item, out var spec)) return false;
        foreach (var entry in spec.renderers) if (path(entry.name)) return true;
        foreach (var anchor in spec.anchors) if (path(anchor)) return true;
        return false;
    }

    private Material Surface(string key)
    {
        // There is one material per surface key per bundle, shared by every renderer that names
        // it.
        if (_surfaces.TryGetValue(key, out var hit)) return hit;
        ModelProfile.Surface? spec = null;
        // The first surface with a matching key wins.
        foreach (var surface in _profile!.Surfaces) if (surface.key == key) { spec = surface; break; }
        if (spec == null) throw new InvalidDataException($"the profile has no surface {key}");
        // Assets.Keep holds the material for the session. If LitMaterial.Create returns null, its
        // reason becomes the exception.
        var material = Assets.Keep(LitMaterial.Create($"{Pack} {spec.key}", Require<Texture2D>(spec.albedo), Require<Texture2D>(spec.metallic), false, 0f, out var why) ?? throw new InvalidOperationException(why))!;
        // An empty normal name means no normal map.
        if (spec.normal.Length > 0) material.SetTexture(BumpMap, Require<Texture2D>(spec.normal));
        // Three entries of emissionColor are read; fewer would throw. A non-emissive surface has
        // emission switched off explicitly.
        if (spec.Emissive) Glow.Write(material, new Color(spec.emissionColor[0], spec.emissionColor[1], spec.emissionColor[2]), Require<Texture2D>(spec.emission));
        else material.SetFloat(EnableEmissive, 0f);
        return _surfaces[key] = material;
    }

    /// <summary>
    /// Every required asset is kept for the session; a missing one throws.
    /// </summary>
    private T Require<T>(string name) where T : UnityEngine.Object => Get<T>(name) is { } asset ? Assets.Keep(asset) : throw new InvalidDataException($"the bundle has no {typeof(T).Name} {name}");

    private static readonly int BumpMap = Shader.PropertyToID("_BumpMap");
    private static readonly int EnableEmissive = Shader.PropertyToID("_EnableEmissive");
}
