/*
 * Draws a glowing segment between two points, using a core line, a wider glow line and an optional
 * flare quad. Beams.Create takes a usable pooled beam or builds a new one, and Begin resets its
 * per-use settings. Show sets the endpoints and makes the beam visible. TickAll redraws every
 * pooled beam each tick and drops any whose object was collected. Release hides the beam and
 * clears Live. Draw writes each renderer's values into one shared property block, so State and
 * Shape are set again right before each SetPropertyBlock call.
 */
using System;
using TMPro;
using UnityEngine;
using ForgeCore;

namespace ForgeVisual;

public sealed class Beam
{
    private static readonly int ColorId = Shader.PropertyToID("_Color");
    private static readonly int HotId = Shader.PropertyToID("_Hot");
    private static readonly int StateId = Shader.PropertyToID("_State");
    private static readonly int ShapeId = Shader.PropertyToID("_Shape");
    private static readonly int RevealId = Shader.PropertyToID("_Reveal");
    /// <summary>
    /// Shared by every beam; Draw reuses it for core, glow and flare in turn, so values not
    /// overwritten carry over from the previous renderer.
    /// </summary>
    private static readonly MaterialPropertyBlock Block = new();

    private readonly GameObject _object;
    private readonly LineRenderer _core;
    private readonly LineRenderer _glow;
    private readonly MeshRenderer _flare;

    /// <summary>
    /// Kept so Draw can rebuild widths and shape each tick without another Show.
    /// </summary>
    private Vector3 _from, _to;
    /// <summary>
    /// Set to Scene.Now in Begin; Draw sends age = now - _born as State.x.
    /// </summary>
    private float _born;
    /// <summary>
    /// A new key for each use, from Begin, attached to the recorded show and hide effects.
    /// </summary>
    private int _key;
    /// <summary>
    /// True from Begin until Beams.Release, or until TickAll finds the object gone; Alive requires
    /// it.
    /// </summary>
    internal bool Live;

    public float Opacity { get; set; } = 1f;
    public float Width { get; set; } = 1f;
    public float CoreScale { get; set; } = 1f;
    public float FlareScale { get; set; } = 1f;
    public BeamStyle Style { get; internal set; }
    public Color Colour { get; set; }
    public Color Hot { get; set; }
    public bool Visible { get; private set; }

    // An agent reclaims its children when it despawns, so the owner can find out here.
    public bool Alive => Live && _object != null && !_object.WasCollected;

    internal GameObject Object => _object;

    /// <summary>
    /// Only stores the parts; Begin must run before use, as Create does.
    /// </summary>
    internal Beam(GameObject o, LineRenderer core, LineRenderer glow, MeshRenderer flare)
    {
        _object = o;
        _core = core;
        _glow = glow;
        _flare = flare;
    }

    public float CoreLevel { get; set; } = 1f;
    public float GlowLevel { get; set; } = 1f;
    public float FlareLevel { get; set; } = 1f;

    // Multiplies the glow width alone.
    public float GlowWidthScale { get; set; } = 1f;

    /// <summary>
    /// Does nothing unless Alive; it draws at once rather than waiting for the next TickAll.
    /// </summary>
    public void Show(Vector3 from, Vector3 to)
    {
        if (!Alive) return;
        _from = from; _to = to;
        _core.SetPosition(0, from);  _core.SetPosition(1, to);
        _glow.SetPosition(0, from); _glow.SetPosition(1, to);
        if (!Visible)
        {
            Visible = true;
            _object.SetActive(true);
        }
        if (Recording.Watched)
            Recording.Effect(new ShownEffect(ShownKind.Beam, 0, _key, from, to, Width, Colour, true, Opacity, 0, Style));
        Draw(Scene.Now);
    }

    public void Hide()
    {
        // Records a hide only when the beam was visible, so repeated Hide calls record it once.
        if (Visible && Recording.Watched)
            Recording.Effect(new ShownEffect(ShownKind.BeamHide, 0, _key, default, default, float.NaN, Colour, true, 0f, 0f, null));
        Visible = false;
        // Guarded because Hide can run after the object was collected.
        if (_object != null && !_object.WasCollected)
            _object.SetActive(false);
    }

    public void Release() => Beams.Release(this);

    internal void Begin(BeamStyle style, Color colour)
    {
        Style = style;
        Colour = colour;
        // Pulls the colour 65% toward white, e.g. red (1,0,0) becomes (1,0.65,0.65).
        Hot = Color.Lerp(colour, Color.white, 0.65f);
        // Resets every multiplier so a reused beam keeps none of its previous user's settings.
        Width = Opacity = CoreScale = FlareScale = CoreLevel = GlowLevel = FlareLevel = GlowWidthScale = 1f;
        _born = Scene.Now;
        _key = Fx.NewKey();
        Visible = false;
        Live = true;
        // Stays inactive until Show.
        _object.SetActive(false);
    }

    internal void Draw(float now)
    {
        // TickAll calls this for hidden beams too; they do no work.
        if (!Visible) return;

        var age = now - _born;
        var length = (_to - _from).magnitude;
        var along = Style.Column ? 0f : 1f;   // a column glows the same all the way up, a beam lets its end go

        // Distance to the segment, not to an end.
        var distance = Scene.HasEye ? DistanceToSegment(Scene.Eye, _from, _to) : 10f;
        // The core thickens with distance from the eye, e.g. CoreWidth 0.02, CorePerMetre 0.001
        // and distance 50 give max(0.02, 0.05) = 0.05 before the scales. With no eye, the distance
        // is 10.
        _core.widthMultiplier = Math.Max(Style.CoreWidth, distance * Style.CorePerMetre) * Width * CoreScale;
        // Glow width ignores distance and CoreScale; only GlowWidthScale adjusts it alone.
        _glow.widthMultiplier = Style.GlowWidth * Width * GlowWidthScale;

        Block.SetFloat(RevealId, 0f);
        Block.SetColor(ColorId, Colour);
        Block.SetColor(HotId, Hot);

        Block.SetVector(StateId, new Vector4(age, 0f, 0f, Style.CoreOpacity * Opacity * CoreLevel));
        Block.SetVector(ShapeId, new Vector4(length, 0f, Style.CoreSharpness, along));
        _core.SetPropertyBlock(Block);

        Block.SetVector(StateId, new Vector4(age, 0f, 0f, Style.GlowOpacity * Opacity * GlowLevel));
        Block.SetVector(ShapeId, new Vector4(length, 0f, Style.GlowSharpness, along));
        _glow.SetPropertyBlock(Block);

        var flareVisible = Style.FlareSize > 0f;
        // Writes enabled only when it changes.
        if (_flare.enabled != flareVisible) _flare.enabled = flareVisible;
        if (!flareVisible) return;

        // The marker covers exactly whichever end the caller anchors it to.
        var centre = Style.FlareAtEnd ? _to : _from;
        var tf = _flare.transform;
        // The lift is added after the end is chosen, so it raises whichever end holds the flare.
        centre += Vector3.up * Style.FlareLift;
        tf.position = centre;
        if (Scene.HasEye)
        {
            var toward = centre - Scene.Eye;
            // Skipped when the flare is within 1 cm of the eye (squared distance 1e-4), where the
            // look direction is near zero.
            if (toward.sqrMagnitude > 1e-4f) tf.rotation = Quaternion.LookRotation(toward);
        }
        tf.localScale = Vector3.one * (Style.FlareSize * FlareScale);
        Block.SetVector(StateId, new Vector4(age, 0f, 0f, Style.FlareOpacity * Opacity * FlareLevel));
        Block.SetVector(ShapeId, new Vector4(0f, 2f, 0f, 0f));
        _flare.SetPropertyBlock(Block);
    }

    /// <summary>
    /// Projects p onto the line and clamps t to [0,1]. For example, a=(0,0,0), b=(10,0,0),
    /// p=(15,3,0) gives t=1.5, clamped to 1, and a distance of sqrt(34) ≈ 5.83. A segment shorter
    /// than 1e-3 measures to a.
    /// </summary>
    private static float DistanceToSegment(Vector3 p, Vector3 a, Vector3 b)
    {
        var d = b - a;
        var t = d.sqrMagnitude > 1e-6f ? Mathf.Clamp01(Vector3.Dot(p - a, d) / d.sqrMagnitude) : 0f;
        return (a + d * t - p).magnitude;
    }
}

public static class Beams
{
    private static readonly PooledBodies<Beam> Pool = new();

    /// <summary>
    /// Returns null when no marker material exists. A null style gets a default BeamStyle.
    /// </summary>
    public static Beam Create(Color colour, BeamStyle style)
    {
        var material = Shaders.Marker();
        if (material == null) return null;
        var beam = Pool.Reuse(Usable) ?? Make(material);
        beam.Begin(style ?? new BeamStyle(), colour);
        Pool.Add(beam);
        return beam;
    }

    private static Beam Make(Material material)
    {
        var go = new GameObject("ForgeVisual.Beam");
        // Keeps the beam object across scene loads.
        UnityEngine.Object.DontDestroyOnLoad(go);

        var flare = new GameObject("flare");
        flare.transform.SetParent(go.transform, false);
        flare.AddComponent<MeshFilter>().sharedMesh = Shaders.Quad();
        var flareRender = flare.AddComponent<MeshRenderer>();
        flareRender.sharedMaterial = material;
        flareRender.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        flareRender.receiveShadows = false;

        var glow = Line(go, "glow", material);
        var core = Line(go, "core", material);
        return new Beam(go, core, glow, flareRender);
    }

    internal static LineRenderer Line(GameObject parent, string name, Material material)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        var line = go.AddComponent<LineRenderer>();
        line.sharedMaterial = material;
        // World space, so the points from Show are used as given, whatever the parent transform.
        line.useWorldSpace = true;
        line.textureMode = LineTextureMode.Stretch;
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        line.receiveShadows = false;
        line.numCapVertices = 0;
        line.positionCount = 2;
        return line;
    }

    internal static void Release(Beam beam)
    {
        // Live is cleared only when the pool reports the release.
        if (Pool.Release(beam, b => b.Hide(), Usable(beam)))
        {
            beam.Live = false;
        }
    }

    private static bool Usable(Beam beam) => beam.Object != null && !beam.Object.WasCollected;

    internal static void TickAll(float now)
    {
        // Backwards, so releasing one while walking them does not skip the next.
        for (var i = Pool.LiveCount - 1; i >= 0; i--)
        {
            var beam = Pool[i];
            if (!Usable(beam))
            {
                beam.Live = false;   // it despawned and reclaimed its own children
                // Dropped without Hide, since its object is already gone.
                Pool.RemoveAt(i);
                continue;
            }
            beam.Draw(now);
        }
    }

    internal static void ClearAll()
    {
        // Walks backwards so that each release does not skip the next beam.
        for (var i = Pool.LiveCount - 1; i >= 0; i--)
        {
            Release(Pool[i]);
        }
    }
}
