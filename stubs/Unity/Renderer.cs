// Stand-in for Unity's Renderer, written from ForgeCore's callers: it holds its settings, materials and property
// blocks, and reports world bounds from what it draws. Nothing is drawn.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine;

public class Renderer : Component
{
    private Material[] _materials = new Material[0];
    private HashSet<Material> _instanced = new();
    private MaterialPropertyBlock _block = new();
    private Dictionary<int, MaterialPropertyBlock> _blocks = new();

    public Renderer(nint pointer) : base(pointer)
    {
    }

    public Renderer() : base(0)
    {
    }

    public bool enabled { get; set; } = true;

    public bool forceRenderingOff { get; set; }

    public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

    public bool receiveShadows { get; set; } = true;

    public int sortingLayerID { get; set; }

    public int sortingOrder { get; set; }

    /// <summary>Drawn as far as anything here can tell: enabled, on an active object, not forced off.</summary>
    public bool isVisible => enabled && !forceRenderingOff && gameObject != null && gameObject.activeInHierarchy;

    public Material sharedMaterial
    {
        get => _materials.Length > 0 ? _materials[0] : null;
        set
        {
            var materials = _materials.Length == 0 ? new Material[1] : (Material[])_materials.Clone();
            materials[0] = value;
            _materials = materials;
        }
    }

    public Il2CppReferenceArray<Material> sharedMaterials
    {
        get => new((Material[])_materials.Clone());
        set => _materials = (Material[])value ?? new Material[0];
    }

    /// <summary>The renderer's own copies of its materials, made on first use, as in Unity.</summary>
    public Il2CppReferenceArray<Material> materials
    {
        get
        {
            var materials = (Material[])_materials.Clone();
            for (var i = 0; i < materials.Length; i++)
                if (materials[i] != null && !_instanced.Contains(materials[i]))
                {
                    materials[i] = new Material(materials[i]) { name = materials[i].name + " (Instance)" };
                    _instanced.Add(materials[i]);
                }
            _materials = materials;
            return sharedMaterials;
        }
    }

    /// <summary>The world box around what the renderer draws.</summary>
    public Bounds bounds => WorldBounds();

    public void GetPropertyBlock(MaterialPropertyBlock properties) => _block.CopyTo(properties);

    public void SetPropertyBlock(MaterialPropertyBlock properties)
    {
        if (properties == null)
            new MaterialPropertyBlock().CopyTo(_block);
        else
            properties.CopyTo(_block);
    }

    public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
    {
        var own = _blocks.TryGetValue(materialIndex, out var found) ? found : _blocks[materialIndex] = new MaterialPropertyBlock();
        (properties ?? new MaterialPropertyBlock()).CopyTo(own);
    }

    /// <summary>A copy with property blocks of its own; it makes its own material instances when asked.</summary>
    internal override Object Copy()
    {
        var copy = (Renderer)base.Copy();
        copy._instanced = new HashSet<Material>();
        copy._block = new MaterialPropertyBlock();
        _block.CopyTo(copy._block);
        copy._blocks = new Dictionary<int, MaterialPropertyBlock>();
        foreach (var (index, block) in _blocks)
            block.CopyTo(copy._blocks[index] = new MaterialPropertyBlock());
        return copy;
    }

    /// <summary>A point at the object's position; the kinds that draw something override it.</summary>
    internal virtual Bounds WorldBounds() => new(transform.position, Vector3.zero);

    /// <summary>The world box around a local box moved by a matrix.</summary>
    internal static Bounds Transformed(Bounds local, Matrix4x4 matrix)
    {
        var min = local.min;
        var max = local.max;
        var result = new Bounds(matrix.MultiplyPoint3x4(min), Vector3.zero);
        for (var corner = 1; corner < 8; corner++)
            result.Encapsulate(matrix.MultiplyPoint3x4(new Vector3(
                (corner & 1) != 0 ? max.x : min.x,
                (corner & 2) != 0 ? max.y : min.y,
                (corner & 4) != 0 ? max.z : min.z)));
        return result;
    }
}
