/*
 * Drives one shader program, chosen from a catalogue embedded in the assembly, either as an
 * ordinary material or as a painter that redraws a mesh into a render texture. A ProceduralLook
 * holds one program's eight scalar slots, four colours and four transform values, and bumps its
 * Version on every real change. A ProceduralPainter records a command buffer once and, on each
 * Paint, pushes the look to its material only when that Version differs from the one it last
 * applied. Procedural caches the shader property IDs both classes write, and returns null
 * materials or painters when the shader is unavailable.
 */
using System;
using System.IO;
using System.Reflection;
using ForgeCore;
using Player;
using UnityEngine;
using UnityEngine.Rendering;
using Il2CppMesh = Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<UnityEngine.Vector3>;
using Il2CppUV = Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<UnityEngine.Vector2>;
using Il2CppColors = Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<UnityEngine.Color32>;
using Il2CppTriangles = Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<int>;
namespace ForgeVisual;

/// <summary>Runtime procedural feedback loaded from Forge's generated catalogue.</summary>
public static class Procedural
{
    private const string CatalogResource = "ForgeVisual.Data.fx-programs.json";
    /// <summary>
    /// Filled on the first read of Catalog; if ReadCatalog throws, it stays null and the next read
    /// tries again.
    /// </summary>
    private static ProceduralCatalog _catalog;

    /// <summary>The checked program catalogue.</summary>
    public static ProceduralCatalog Catalog => _catalog ??= ReadCatalog();

    private static ProceduralCatalog ReadCatalog()
    {
        // A null stream means the JSON was not embedded at build time, which is reported as
        // invalid data rather than surfacing later as a null reference.
        using var stream = typeof(Procedural).Assembly.GetManifestResourceStream(CatalogResource)
                           ?? throw new InvalidDataException("ForgeVisual is built without Data/fx-programs.json.");
        using var reader = new StreamReader(stream);
        return ProceduralCatalog.Parse(reader.ReadToEnd());
    }

    /// <summary>
    /// Property IDs are resolved once when the class initialises, so the per-frame Apply and Paint
    /// calls set values by integer instead of by name.
    /// </summary>
    internal static readonly int ProgramId = Shader.PropertyToID("_Program");
    internal static readonly int P0 = Shader.PropertyToID("_FxP0");
    internal static readonly int P1 = Shader.PropertyToID("_FxP1");
    internal static readonly int Xf = Shader.PropertyToID("_FxXf");
    internal static readonly int TimeId = Shader.PropertyToID("_FxTime");
    internal static readonly int View = Shader.PropertyToID("_FxView");
    internal static readonly int Unwrap = Shader.PropertyToID("_FxUnwrap");
    internal static readonly int Src = Shader.PropertyToID("_Src");
    internal static readonly int Dst = Shader.PropertyToID("_Dst");
    internal static readonly int ZTest = Shader.PropertyToID("_ZTest");
    internal static readonly int Cull = Shader.PropertyToID("_Cull");
    internal static readonly int FpsWeight = Shader.PropertyToID("_FPSWeight");
    /// <summary>
    /// One colour ID per ProceduralLook colour slot; Apply walks them by index, so the order here
    /// is the slot order.
    /// </summary>
    internal static readonly int[] ColourIds = { Shader.PropertyToID("_FxC0"), Shader.PropertyToID("_FxC1"), Shader.PropertyToID("_FxC2"), Shader.PropertyToID("_FxC3") };

    /// <summary>A material running <see cref="Shaders.Procedural"/> for a decal.</summary>
    public static Material CreateMaterial(FxBlend blend, bool firstPerson, string name)
    {
        var shader = Shaders.Procedural;
        // Returns null rather than throwing when the shared shaders failed to load, so callers
        // must check the result.
        if (shader == null)
        {
            return null;
        }
        var material = new Material(shader)
        {
            name = name, hideFlags = HideFlags.HideAndDontSave
        };
        // Decals always weight the source by its alpha; additive adds onto what is behind
        // (SrcAlpha, One), anything else mixes over it (SrcAlpha, OneMinusSrcAlpha). Unlike the
        // painter, depth is tested with LessEqual and the unwrap flag is 0.
        var additive = blend == FxBlend.Additive;
        material.SetFloat(Src, (float)BlendMode.SrcAlpha);
        material.SetFloat(Dst, additive ? (float)BlendMode.One : (float)BlendMode.OneMinusSrcAlpha);
        material.SetFloat(ZTest, (float)CompareFunction.LessEqual);
        material.SetFloat(Cull, (float)CullMode.Off);
        material.SetFloat(Unwrap, 0f);
        // Only first-person materials get the weight and the keyword; third-person ones leave both
        // at the shader's defaults.
        if (firstPerson)
        {
            material.SetFloat(FpsWeight, 1f);
            material.EnableKeyword(PlayerBackpackManager.ENABLE_FPS_RENDERING);
        }
        return material;
    }

    /// <summary>A command-buffer painter for a procedural surface mesh, visible through walls.</summary>
    public static ProceduralPainter Painter(Mesh mesh, int submesh, RenderTexture target, ProceduralLook look, string label,
        FxBlend? over = null)
    {
        // Unity's null check also catches destroyed mesh or texture objects; the name reported is
        // the first of the three that is missing.
        if (mesh == null || target == null || look == null)
        {
            throw new ArgumentNullException(mesh == null ? nameof(mesh) : target == null ? nameof(target) : nameof(look));
        }
        // Checked before a material is made, so nothing needs releasing when this throws.
        if (submesh < 0 || submesh >= mesh.subMeshCount)
        {
            throw new ArgumentOutOfRangeException(nameof(submesh), submesh, "the mesh has " + mesh.subMeshCount + " submeshes");
        }
        var shader = Shaders.Procedural;
        if (shader == null)
        {
            return null;
        }
        var material = new Material(shader)
        {
            name = "ForgeVisual procedural " + label,
            hideFlags = HideFlags.HideAndDontSave,
        };
        // With no over blend the program replaces the target (One, Zero) and the painter clears it
        // first; with one, it draws over the existing contents, additively (SrcAlpha, One) or by
        // alpha (SrcAlpha, OneMinusSrcAlpha).
        material.SetFloat(Src, over == null ? (float)BlendMode.One : (float)BlendMode.SrcAlpha);
        material.SetFloat(Dst, over == null
            ? (float)BlendMode.Zero
            : over == FxBlend.Additive ? (float)BlendMode.One : (float)BlendMode.OneMinusSrcAlpha);
        // ZTest Always ignores depth, which is what lets the surface show through walls; culling
        // is off so both faces draw.
        material.SetFloat(ZTest, (float)CompareFunction.Always);
        material.SetFloat(Cull, (float)CullMode.Off);
        material.SetFloat(Unwrap, 1f);
        // over == null becomes the painter's clear flag, so only replacing painters clear the
        // target.
        return new ProceduralPainter(mesh, submesh, target, look, material, label, over == null);
    }

    /// <summary>Set a procedural material's time, for a host that has no painter.</summary>
    public static void SetTime(Material material, float time)
    {
        // Sets only the time; the look's other values must already be on the material, for example
        // from ProceduralLook.Apply.
        material.SetFloat(TimeId, time);
    }
}

/// <summary>One instance of one proved program: which of its scalars and colours are set.</summary>
public sealed class ProceduralLook
{
    /// <summary>
    /// Eight scalars and four colours match the two four-component P0/P1 vectors and the four
    /// colour IDs that Apply sends; slots a program doesn't declare stay zero or clear.
    /// </summary>
    private readonly float[] _values = new float[8];
    private readonly Color[] _colours = new Color[4];
    /// <summary>
    /// Transform defaults are scale 1, rotation 0, spin 0, intensity 1, and Use does not reset them
    /// when switching program.
    /// </summary>
    private float _scale = 1f, _rotation, _spin, _intensity = 1f;

    public ProceduralLook(ProceduralProgram program)
    {
        // Use performs the first Version++, so a new look has Version 1 and a painter's initial
        // _applied of -1 always differs from it.
        Use(program);
    }

    /// <summary>The program on, default for everything.</summary>
    public ProceduralProgram Program { get; private set; }

    /// <summary>Bumped on every change, for a host's lazy re-bake.</summary>
    public int Version { get; private set; }

    public void Use(ProceduralProgram program)
    {
        Program = program ?? throw new ArgumentNullException(nameof(program));
        // Clearing first matters when switching programs: a slot the old program used but the new
        // one does not declare would otherwise keep its old value.
        Array.Clear(_values, 0, _values.Length);
        foreach (var param in program.Params)
        {
            _values[param.Index] = param.Default;
        }
        for (var i = 0; i < _colours.Length; i++)
        {
            _colours[i] = Color.clear;
        }
        foreach (var colour in program.Colours)
        {
            // Each colour default is read as four components, in RGBA order.
            _colours[colour.Index] = new Color(colour.Default[0], colour.Default[1], colour.Default[2], colour.Default[3]);
        }
        // Bumped even when the same program is used again, since every slot was just reset to its
        // default.
        Version++;
    }

    /// <summary>Scalar slot <paramref name="index"/>, in its own range.</summary>
    public float Get(int index) => _values[Checked(index, Program.Params.Count, "number")];

    /// <summary>Set scalar slot <paramref name="index"/> (clamped to its range).</summary>
    public void Set(int index, float value)
    {
        // Checked runs before the indexer, so an index beyond the program's own parameters throws
        // the descriptive out-of-range error even when it would fit the eight-slot array; the
        // value is then clamped by that parameter's own range.
        var clamped = Program.Params[Checked(index, Program.Params.Count, "number")].Clamp(value);
        // Version changes only when the clamped value differs, so setting the same number twice,
        // or a value that clamps to the current one, triggers no re-apply.
        if (_values[index] != clamped)
        {
            _values[index] = clamped;
            Version++;
        }
    }

    /// <summary>Colour slot <paramref name="slot"/>, linear RGBA.</summary>
    public Color Colour(int slot) => _colours[Checked(slot, Program.Colours.Count, "colour")];

    /// <summary>Set colour slot <paramref name="slot"/>.</summary>
    public void SetColour(int slot, Color colour)
    {
        // Same rule as Set but without clamping: any colour is stored as given, and an equal
        // colour leaves Version alone.
        if (_colours[Checked(slot, Program.Colours.Count, "colour")] != colour)
        {
            _colours[slot] = colour;
            Version++;
        }
    }

    /// <summary>
    /// Ranges come from the catalogue's Transform entries in order: scale, rotation, spin,
    /// intensity; any of these setters loads the catalogue if it is not loaded yet.
    /// </summary>
    public float Scale { get => _scale; set => Change(ref _scale, Procedural.Catalog.Transform[0].Clamp(value)); }
    public float Rotation { get => _rotation; set => Change(ref _rotation, Procedural.Catalog.Transform[1].Clamp(value)); }
    public float Spin { get => _spin; set => Change(ref _spin, Procedural.Catalog.Transform[2].Clamp(value)); }
    public float Intensity { get => _intensity; set => Change(ref _intensity, Procedural.Catalog.Transform[3].Clamp(value)); }

    private void Change(ref float field, float value)
    {
        if (field != value)
        {
            field = value;
            Version++;
        }
    }

    /// <summary>
    /// The noun is singular only for one: count 1 gives "the program has 1 number", count 3 gives
    /// "the program has 3 colours".
    /// </summary>
    private static int Checked(int index, int count, string what)
    {
        if (index < 0 || index >= count)
        {
            throw new ArgumentOutOfRangeException(nameof(index), index,
                "the program has " + count + " " + what + (count == 1 ? "" : "s"));
        }
        return index;
    }

    /// <summary>Push this look onto a material running <see cref="Shaders.Procedural"/>.</summary>
    public void Apply(Material material, float time)
    {
        // All eight scalar slots and four colours are sent every time, declared or not, so
        // undeclared slots reach the shader as zero and clear.
        material.SetInt(Procedural.ProgramId, Program.Index);
        material.SetVector(Procedural.P0, new Vector4(_values[0], _values[1], _values[2], _values[3]));
        material.SetVector(Procedural.P1, new Vector4(_values[4], _values[5], _values[6], _values[7]));
        for (var i = 0; i < _colours.Length; i++)
        {
            material.SetColor(Procedural.ColourIds[i], _colours[i]);
        }
        // Rotation and spin are stored in degrees and sent in radians: a Rotation of 90 arrives as
        // about 1.5708.
        material.SetVector(Procedural.Xf, new Vector4(_scale, _rotation * Mathf.Deg2Rad, _spin * Mathf.Deg2Rad, _intensity));
        material.SetFloat(Procedural.TimeId, time);
    }
}

/// <summary>A command-buffer painter playing one procedural mesh against a mutable look.</summary>
public sealed class ProceduralPainter : IDisposable
{
    /// <summary>
    /// Owned by the painter and destroyed in Dispose; Target and Look come from the caller and are
    /// never released here.
    /// </summary>
    private readonly Material _material;
    private readonly CommandBuffer _buffer;
    /// <summary>
    /// -1 is never a Version, since looks start at 1, so the first Paint always applies the full
    /// look.
    /// </summary>
    private int _applied = -1;
    private Vector3 _view = Vector3.forward;
    /// <summary>
    /// Starts dirty so the first Paint sends the default forward view.
    /// </summary>
    private bool _viewDirty = true;

    internal ProceduralPainter(Mesh mesh, int submesh, RenderTexture target, ProceduralLook look,
        Material material, string label, bool clear)
    {
        Target = target;
        Look = look;
        _material = material;
        _buffer = new CommandBuffer { name = "ForgeVisual procedural " + label };
        // The buffer is recorded once: target, optional clear, one draw with an identity matrix.
        // Later changes reach the draw only through the material's properties.
        _buffer.SetRenderTarget(new RenderTargetIdentifier(target));
        if (clear)
        {
            // Clears colour to transparent and leaves depth untouched (the first argument is
            // false).
            _buffer.ClearRenderTarget(false, true, Color.clear);
        }
        _buffer.DrawMesh(mesh, Matrix4x4.identity, material, submesh, 0);
    }

    /// <summary>The render texture painted.</summary>
    public RenderTexture Target { get; }

    /// <summary>The mutable look.</summary>
    public ProceduralLook Look { get; }

    /// <summary>The consuming frame's view direction, for programs that need one.</summary>
    public Vector3 ViewDirection { get => _view; set { if (value != _view) { _view = value; _viewDirty = true; } } }

    /// <summary>Whether <see cref="Dispose"/> has freed this painter's material.</summary>
    public bool Disposed { get; private set; }

    /// <summary>Draw at <paramref name="time"/>, applying the look only when it changed.</summary>
    public void Paint(float time)
    {
        if (Disposed)
        {
            throw new ObjectDisposedException(nameof(ProceduralPainter));
        }
        // A changed look is pushed in full, which also sets time; otherwise only time is written,
        // so an unchanged look costs one property write per frame.
        if (_applied != Look.Version)
        {
            Look.Apply(_material, time);
            _applied = Look.Version;
        }
        else
        {
            _material.SetFloat(Procedural.TimeId, time);
        }
        // The view direction is sent only after it changes, with w = 0 as befits a direction.
        if (_viewDirty)
        {
            _material.SetVector(Procedural.View, new Vector4(_view.x, _view.y, _view.z, 0f));
            _viewDirty = false;
        }
        // Running the buffer switches the render target, so the previously active texture is
        // restored in finally, even if execution throws.
        var previous = RenderTexture.active;
        try
        {
            Graphics.ExecuteCommandBuffer(_buffer);
        }
        finally
        {
            RenderTexture.active = previous;
        }
    }

    /// <summary>Release the command buffer and the material. Idempotent.</summary>
    public void Dispose()
    {
        if (Disposed)
        {
            return;
        }
        // Marked first so a second Dispose returns at once; the material test uses Unity's null
        // check, which also skips one already destroyed elsewhere.
        Disposed = true;
        _buffer.Release();
        if (_material != null)
        {
            UnityEngine.Object.Destroy(_material);
        }
    }
}
