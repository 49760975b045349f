using AssetShards;
using ForgeCore;
using GameData;
using UnityEngine;

namespace ForgeVisual;

/// One lens source, read from a game prefab once the asset shard carrying it is loaded. The
/// bundle and shard are data, never a constant.
public sealed class SightLensTemplate
{
    internal SightLensTemplate(string key, string prefab, AssetBundleName bundle,
        AssetBundleShard shard, string? node, string shader)
    {
        Key = key;
        Prefab = prefab;
        Bundle = bundle;
        Shard = shard;
        Node = node;
        Shader = shader;
    }

    public string Key { get; }
    public string Prefab { get; }
    public string Shader { get; }
    public SightLensState State { get; internal set; }
    public Material? Material { get; internal set; }
    public string? Failure { get; internal set; }
    internal AssetBundleName Bundle { get; }
    internal AssetBundleShard Shard { get; }
    internal string? Node { get; }
    /// <summary>
    /// Set while a shard load is pending, so a second Advance does not start another load.
    /// </summary>
    internal bool InFlight;
}

/// The game's own holographic-sight lens materials, read from its sight prefabs. Each use takes
/// a <see cref="SightLenses.Copy"/>, so a change to one is never shared.
public static class SightLenses
{
    public const string Holographic = "Unlit/HolographicSight_3Layers";
    public const string Thermal = "Unlit/HolographicSight_Thermal";

    /// The greatest extent, on its thinnest axis, of a mesh that counts as a flat lens pane.
    public const float LensThickness = 0.02f;

    /// A game sight part resolved from its data block, with the bundle and shard it is
    /// authored in.
    public static SightLensTemplate Of(uint sightPart)
    {
        // For example, part 12 gives the key "part:12". A cached template is returned in whatever
        // state it is in, including Failed.
        var key = "part:" + sightPart;
        if (Templates.TryGetValue(key, out var found))
        {
            return Advance(found);
        }
        var general = GameDataBlockBase<GearSightPartDataBlock>.GetBlock(sightPart)?.General;
        // A missing block or an empty model still stores a template. Later calls then get the same
        // Failed template without searching again.
        var template = !string.IsNullOrEmpty(general?.Model)
            ? new SightLensTemplate(key, general.Model, general.AssetBundle,
                general.BundleShard, null, Holographic)
            : new SightLensTemplate(key, "", default, default, null, Holographic);
        Templates[key] = template;
        if (template.Prefab.Length == 0)
        {
            return Fail(template, $"the game has no sight part {sightPart}");
        }
        return Advance(template);
    }

    public static SightLensTemplate Of(string prefab, AssetBundleName bundle,
        AssetBundleShard shard, string? node, string shader)
    {
        // For example, "Sight|Lens|Unlit/..." is one key. A null node and an empty node give the
        // same key. The bundle and shard are not part of the key, so the first call's values stay.
        var key = prefab + "|" + node + "|" + shader;
        if (!Templates.TryGetValue(key, out var template))
        {
            Templates[key] = template = new SightLensTemplate(key, prefab, bundle, shard, node,
                shader);
        }
        return Advance(template);
    }

    public static Material Copy(SightLensTemplate template, string name)
    {
        // Callers must see State Ready first. Otherwise this throws.
        if (template.State != SightLensState.Ready || template.Material == null)
        {
            throw new InvalidOperationException($"The sight lens {template.Key} is not ready.");
        }
        // Each copy is separate, so changing it leaves the template's material as it was.
        var material = new Material(template.Material);
        material.name = name;
        return material;
    }

    /// Whether a renderer is the flat glass drawn with one of the game's two lens shaders.
    public static bool IsLens(Renderer renderer)
    {
        var shaderName = renderer.sharedMaterial == null || renderer.sharedMaterial.shader == null
            ? null : renderer.sharedMaterial.shader.name;
        return (shaderName == Holographic || shaderName == Thermal) && IsFlat(renderer);
    }

    /// Whether a renderer's mesh is a slab no thicker than <see cref="LensThickness"/> on its
    /// thinnest axis. A renderer with no mesh is not a lens.
    public static bool IsFlat(Renderer renderer)
    {
        var filter = renderer.GetComponent<MeshFilter>();
        var mesh = filter == null ? null : filter.sharedMesh;
        if (mesh == null)
        {
            return false;
        }
        var size = mesh.bounds.size;
        // This uses the mesh's local bounds, not the renderer's scale. Bounds of 0.1 × 0.08 × 0.01
        // have a thinnest axis of 0.01, which is at most 0.02, so the mesh counts as flat.
        return Mathf.Min(size.x, Mathf.Min(size.y, size.z)) <= LensThickness;
    }

    /// A copy of the glass under its own parent, drawn with the lens material and keeping the
    /// glass's property block.
    public static MeshRenderer Duplicate(MeshRenderer glass, Material lens, string name)
    {
        // With worldPositionStays false, the copy keeps the glass's local transform under the same
        // parent, so it sits over the glass.
        var copy = UnityEngine.Object.Instantiate(glass.gameObject, glass.transform.parent, false);
        copy.name = name;
        var renderer = copy.GetComponent<MeshRenderer>();
        renderer.sharedMaterial = lens;
        // This sets the queue on the lens material itself, so every renderer sharing it takes the
        // same queue. A glass at 3000 gives 2999.
        lens.renderQueue = glass.sharedMaterial.renderQueue - 1; // drawn just before the glass
        var properties = new MaterialPropertyBlock();
        glass.GetPropertyBlock(properties);
        renderer.SetPropertyBlock(properties);
        return renderer;
    }

    /// A lens where the model has none: one quad on its parent's layer, placed, turned and
    /// scaled to the given size in its parent's space, casting and receiving no shadows.
    public static MeshRenderer Pane(Transform parent, Vector3 position, Quaternion rotation,
        Vector2 size, Material lens, string name)
    {
        // The negated comparisons also reject NaN, because NaN > 0 is false.
        if (!(size.x > 0f) || !(size.y > 0f) || float.IsInfinity(size.x) ||
            float.IsInfinity(size.y))
        {
            throw new ArgumentOutOfRangeException(nameof(size),
                "A lens pane needs a positive, finite size.");
        }
        var go = new GameObject(name) { layer = parent.gameObject.layer };
        var transform = go.transform;
        transform.SetParent(parent, false);
        transform.localPosition = position;
        transform.localRotation = rotation;
        // The quad is one unit square, so its scale equals the size in parent units.
        transform.localScale = new Vector3(size.x, size.y, 1f);
        go.AddComponent<MeshFilter>().sharedMesh = PaneMesh();
        var renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = lens;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        return renderer;
    }

    private static Mesh PaneMesh()
    {
        // One mesh is shared by every pane and built only on the first call.
        if (_pane != null)
        {
            return _pane;
        }
        // A unit quad in the plane z = 0, facing -z, with UVs running 0 to 1 over its corners.
        var uv = new[] { 0f, 0f, 0f, 1f, 1f, 1f, 1f, 0f };
        var mesh = MeshArrays.Build("ForgeVisual sight lens",
            positions: new[]
            {
                -.5f, -.5f, 0f,
                -.5f, .5f, 0f,
                .5f, .5f, 0f,
                .5f, -.5f, 0f,
            },
            normals: new[]
            {
                0f, 0f, -1f,
                0f, 0f, -1f,
                0f, 0f, -1f,
                0f, 0f, -1f,
            },
            uv: uv,
            tangents: null,
            indices: new[] { 0, 1, 2, 0, 2, 3 });
        // Passing true frees the CPU copy, so scripts can no longer read or change the mesh.
        mesh.UploadMeshData(true);
        // HideAndDontSave keeps the shared mesh across scene loads and unused-asset unloads.
        mesh.hideFlags = HideFlags.HideAndDontSave;
        _pane = mesh;
        return mesh;
    }

    private static SightLensTemplate Fail(SightLensTemplate template, string why)
    {
        template.State = SightLensState.Failed;
        template.Failure = why;
        ForgeVisual.Plugin.Logger.ErrorOnce("visual-sight-lens-unavailable",
            why + "; no lens is drawn from it.");
        return template;
    }

    private static SightLensTemplate Advance(SightLensTemplate template)
    {
        // Only a Pending template with no load in flight goes on. Ready and Failed templates come
        // back as they are.
        if (template.State != SightLensState.Pending || template.InFlight)
        {
            return template;
        }
        // The prefab may already be loaded, and then no shard read is needed.
        if (Take(template))
        {
            return template;
        }
        var archive = GameAssets.ShardName(template.Bundle, template.Shard);
        var state = GameAssets.ReadShard(archive);
        // The shard is registered but the prefab is absent, so loading it again would not help.
        if (state.Registered)
        {
            return Fail(template, $"the shard {archive} is loaded without {template.Prefab}");
        }
        // While the count is positive the template stays Pending. A later Advance tries again.
        if (state.HasCount && state.Count > 0)
        {
            return template;
        }
        // This is set before LoadShard, so a callback that runs at once still clears it.
        template.InFlight = true;
        GameAssets.LoadShard(template.Bundle, template.Shard, _ =>
        {
            template.InFlight = false;
            if (!Take(template))
            {
                Fail(template, $"the shard {archive} loaded without {template.Prefab}");
            }
        });
        return template;
    }

    private static bool Take(SightLensTemplate template)
    {
        var prefab = GameAssets.Get<GameObject>(template.Prefab);
        if (prefab == null)
        {
            return false;
        }
        Renderer? renderer = null;
        if (template.Node is not null)
        {
            renderer = prefab.transform.Find(template.Node)?.GetComponent<MeshRenderer>();
        }
        else
        {
            // The first flat renderer drawn with the shader, over the prefab's whole tree.
            foreach (var candidate in prefab.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (candidate.sharedMaterial != null &&
                    candidate.sharedMaterial.shader != null &&
                    candidate.sharedMaterial.shader.name == template.Shader && IsFlat(candidate))
                {
                    renderer = candidate;
                    break;
                }
            }
        }
        var material = renderer == null ? null : renderer.sharedMaterial;
        // The Node path checks neither the shader nor flatness, so the shader is checked again
        // here.
        if (material == null || material.shader == null || material.shader.name != template.Shader)
        {
            Fail(template, $"{template.Prefab}" +
                (template.Node is null ? "" : "/" + template.Node) +
                $" has no flat lens drawn with {template.Shader}");
            // True means settled, so Advance does not load the shard for a template that has
            // already failed.
            return true;
        }
        // A copy, so the prefab's own material is never changed.
        var copy = new Material(material);
        copy.name = "ForgeVisual lens " + material.name;
        // The copy must outlive scene loads, because templates stay cached for good.
        copy.hideFlags = HideFlags.HideAndDontSave;
        template.Material = copy;
        template.State = SightLensState.Ready;
        return true;
    }

    private static Mesh? _pane;
    private static readonly Dictionary<string, SightLensTemplate> Templates = new(StringComparer.Ordinal);
}
