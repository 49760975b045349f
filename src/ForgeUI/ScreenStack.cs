namespace ForgeUI;

using System;
using System.Collections.Generic;
using ForgeCore;
using UnityEngine;

/// <summary>
/// What a pushed screen effect asks for, and its defaults: full strength, white, 0.3 s peak,
/// instant in, 0.25 s tail, priority 0, and a 1.2 pulse rate.
/// </summary>
public struct ScreenEffectSpec
{
    /// <summary>Peak strength, linear 0..1.</summary>
    public float Strength;

    /// <summary>
    /// Its alpha is later multiplied by the channel's strength.
    /// </summary>
    public Color Colour;

    /// <summary>Peak time after fade-in before fade-out starts.</summary>
    public float Seconds;

    /// <summary>
    /// Fade times in seconds, around the peak.
    /// </summary>
    public float FadeIn;
    public float FadeOut;
    public int Priority;

    /// <summary>Pulse rate, used by the low-health channel.</summary>
    public float Rate;

    /// <summary>
    /// Only an explicit new runs these defaults; default(ScreenEffectSpec) leaves every field at
    /// zero.
    /// </summary>
    public ScreenEffectSpec()
    {
        Strength = 1f;
        Colour = Color.white;
        Seconds = 0.3f;
        FadeIn = 0f;
        FadeOut = 0.25f;
        Priority = 0;
        Rate = 1.2f;
    }
}

/// <summary>A pushed screen effect's handle: its slot and generation in the stack's book.</summary>
public readonly struct ScreenEffect
{
    internal readonly int Slot;

    /// <summary>Stored stale-proof: cleared defaults to 0 so it cannot match.</summary>
    internal readonly int Generation;

    internal ScreenEffect(int slot, int generation)
    {
        Slot = slot;
        // Kept one above the book's generation, so a default handle has 0 and never matches; every
        // use subtracts 1 again. Book generation 0 is stored as 1.
        Generation = generation + 1;
    }

    /// <summary>False once <c>Withdraw</c> scavenges it or it fades away: a dead id goes cold here.</summary>
    public bool Active => Generation > 0 && ScreenStack.Live(this);

    /// <summary>Takes the effect down early (for example the moment a host's dialog replaces it).</summary>
    public void Withdraw()
    {
        // A default or refused handle never reaches the book.
        if (Generation > 0)
        {
            ScreenStack.Withdraw(this);
        }
    }

    /// <summary>
    /// Re-aims the live effect's strength and colour in place; false when the effect is no longer live.
    /// </summary>
    public bool Set(float strength, Color colour) =>
        Generation > 0 && ScreenStack.Set(this, strength, colour);
}

/// <summary>
/// The local screen-effect full-screen path: the pushed effects (flash, vignette, low health, blur,
/// chromatic), the hit edge bands and the visor's heat, interference and sweep, drawn on one piece
/// next to the walls and HUD.
/// </summary>
internal static class ScreenStack
{
    /// <summary>
    /// How many edge bands are drawn at once, strongest first: the stack's memory and the gather's
    /// loop end here.
    /// </summary>
    private const int Bands = 6;

    /// <summary>
    /// The layer's render queue.
    /// </summary>
    private const int Queue = 3902;

    /// <summary>Grab pass: the level's colour it distorts by.</summary>
    private const int LodGrab = 200;

    /// <summary>Layers: the level's colour is never touched.</summary>
    private const int LodLayers = 100;

    private const string BuiltIn = "ForgeUI.ScreenEffects";
    private static readonly ScreenEffectBook Book = new();
    private static readonly List<HitEdge> Edges = [];
    private static readonly ScreenLayer.User User = new();
    private static readonly float[] BandAlpha = new float[Bands];
    private static readonly float[] BandAzimuth = new float[Bands];
    private static readonly int[] BandIds = new int[Bands];
    /// <summary>
    /// One shadow slot for each of the eight colours and vectors at indices 0 to 7, then one per
    /// band.
    /// </summary>
    private static readonly Vector4[] Shown = new Vector4[8 + Bands];
    private static readonly int FlashId = Shader.PropertyToID("_Flash");
    private static readonly int VignetteId = Shader.PropertyToID("_Vignette");
    private static readonly int LowHealthId = Shader.PropertyToID("_LowHealth");
    private static readonly int HeatId = Shader.PropertyToID("_Heat");
    private static readonly int InterferenceId = Shader.PropertyToID("_Interference");
    private static readonly int SweepId = Shader.PropertyToID("_Sweep");
    private static readonly int LayoutId = Shader.PropertyToID("_Layout");
    private static readonly int SweepAtId = Shader.PropertyToID("_SweepAt");
    private static readonly int BandSizeId = Shader.PropertyToID("_BandSize");
    private static readonly int BandTexId = Shader.PropertyToID("_BandTex");
    private static readonly int InterferenceTexId = Shader.PropertyToID("_InterferenceTex");
    private static Shader? _shader;
    private static Material? _material;
    private static GameObject? _piece;
    private static Texture2D? _bandTexture;
    private static Texture2D? _interferenceTexture;
    private static int _generation = -1;
    private static int _warmedGeneration = -1;
    /// <summary>
    /// -1 makes the first UseLod after a build always set the cap.
    /// </summary>
    private static int _lod = -1;
    private static int _bandDepth;
    private static bool _failed;
    private static bool _shaderTried;
    private static bool _visorShown;
    private static bool _used;
    private static Color _heat;
    private static Color _interference;
    private static Color _sweep;
    private static float _interferenceShift;
    private static float _sweepAt;

    /// <summary>Effects pushed with an owner, so a level ending can drop what their owner forgot.</summary>
    private static readonly List<ScreenEffect> Owned = [];

    /// <summary>
    /// The scene generation the stack last queued its landing work for.
    /// </summary>
    private static int _autoGeneration = int.MinValue;

    static ScreenStack()
    {
        for (int i = 0; i < Bands; i++)
        {
            // The property ids run _Band0 to _Band5.
            BandIds[i] = Shader.PropertyToID("_Band" + i);
        }
    }

    /// <summary>One edge's bands joined the gather.</summary>
    internal static void AddEdge(HitEdge edge)
    {
        // Any edge marks the stack as used, which lets AutoWarm queue its landing work.
        _used = true;
        Edges.Add(edge);
    }

    /// <summary>
    /// The host's trigger: a strength from 0 to 1, a colour, and when it rises, holds and falls,
    /// checked at the door. Refused (a zero <see cref="ScreenEffect"/> back, and an error logged)
    /// when the book finds a problem with it.
    /// </summary>
    internal static ScreenEffect Push(string mod, ScreenChannel channel, in ScreenEffectSpec spec)
    {
        Color colour = spec.Colour;
        // Checked before the book takes it, so a bad spec holds no slot.
        string? problem = ScreenEffectBook.Problem(channel, spec.Strength, colour.r, colour.g, colour.b, colour.a, spec.Seconds, spec.FadeIn, spec.FadeOut, spec.Rate);
        if (problem != null)
        {
            Plugin.Error("ui-screen-effect-refused", mod + ": screen effect refused: " + problem + ".");
            // A default handle: inactive, and Withdraw and Set do nothing with it.
            return default;
        }

        _used = true;
        int slot = Book.Push(channel, spec.Strength, colour.r, colour.g, colour.b, colour.a, spec.Seconds, spec.FadeIn, spec.FadeOut, spec.Priority, spec.Rate, Frame.GameTime);
        // A negative slot means the book took nothing; the handle is then default, with no log.
        return slot < 0 ? default : new ScreenEffect(slot, Book.Generation(slot));
    }

    /// <summary>
    /// Pushes an effect and records its ownership, so <see cref="LevelEnded"/> can drop it later.
    /// </summary>
    internal static ScreenEffect PushOwned(string mod, ScreenChannel channel, in ScreenEffectSpec spec)
    {
        ScreenEffect effect = Push(mod, channel, in spec);
        // A refused push is never recorded as owned.
        if (!effect.Active)
        {
            return effect;
        }

        // Dead entries are pruned on every owned push, so effects that faded on their own do not
        // pile up.
        for (int i = Owned.Count - 1; i >= 0; i--)
        {
            if (!Owned[i].Active)
            {
                Owned.RemoveAt(i);
            }
        }

        Owned.Add(effect);
        return effect;
    }

    /// <summary>
    /// The level closed: drops every owned effect so none carries into the next level.
    /// </summary>
    internal static void LevelEnded()
    {
        for (int i = 0; i < Owned.Count; i++)
        {
            // The stored generation is one above the book's, hence the -1.
            Book.Drop(Owned[i].Slot, Owned[i].Generation - 1);
        }

        Owned.Clear();
    }

    /// <summary>Compares the generation as well as the slot.</summary>
    internal static bool Live(in ScreenEffect effect) =>
        Book.Live(effect.Slot, effect.Generation - 1);

    /// <summary>Early withdrawal of the effect's own slot.</summary>
    internal static void Withdraw(in ScreenEffect effect) =>
        Book.Withdraw(effect.Slot, effect.Generation - 1, Frame.GameTime);
    internal static bool Set(in ScreenEffect effect, float strength, Color colour) =>
        Book.Set(effect.Slot, effect.Generation - 1, strength, colour.r, colour.g, colour.b, colour.a);

    /// <summary>Sets the visor's three channels for this frame.</summary>
    internal static void Visor(Color heat, Color interference, float shift, Color sweep, float sweepAt)
    {
        // Any visor call marks the stack as used.
        _visorShown = _used = true;
        _heat = heat;
        _interference = interference;
        _interferenceShift = shift;
        _sweep = sweep;
        _sweepAt = sweepAt;
    }

    /// <summary>The visor is down: its channels are no longer drawn.</summary>
    internal static void HideVisor() => _visorShown = false;

    /// <summary>
    /// The frame's close, late: evaluates the pushed effects, gathers the edge bands, and draws them
    /// with the visor's three channels (<c>_Heat</c>, <c>_Interference</c> and <c>_Sweep</c>) on the
    /// one render. With nothing to show it parks.
    /// </summary>
    internal static void Tick()
    {
        float now = Frame.GameTime;
        AutoWarm();
        bool ticked = Book.Evaluate(now);
        int count = GatherBands(now);

        // A visor alpha at or below 0.003 counts as nothing shown.
        bool shownVisor = _visorShown && (_heat.a > 0.003f || _interference.a > 0.003f || _sweep.a > 0.003f);
        if (!ticked && count == 0 && !shownVisor)
        {
            Park();
            return;
        }

        // With the build failed or the layer not ready, nothing is drawn and nothing is parked
        // this frame.
        if (!Build())
        {
            return;
        }

        float aspect = ScreenLayer.Aspect;
        // At least 1, so Band never divides by zero.
        float height = Math.Max(1, ScreenLayer.Height);
        float blur = Book.Strength(ScreenChannel.Blur);
        float chromatic = Book.Strength(ScreenChannel.Chromatic);
        // The grab level only when blur or chromatic is above a trace, as only they read the
        // level's colour.
        UseLod(blur >= 0.002f || chromatic >= 0.002f ? LodGrab : LodLayers);
        Colour(0, FlashId, Merged(ScreenChannel.Flash, 1f));
        Colour(1, VignetteId, Merged(ScreenChannel.Vignette, 1f));
        // Low health's alpha also follows the pulse at the channel's own rate.
        Colour(2, LowHealthId, Merged(ScreenChannel.LowHealth, ScreenEffectBook.Pulse(Book.Rate(ScreenChannel.LowHealth), now)));
        Colour(3, HeatId, shownVisor ? _heat : default);
        Colour(4, InterferenceId, shownVisor ? _interference : default);
        Colour(5, SweepId, shownVisor ? _sweep : default);
        // Offsets as fractions of the height: full blur is 6/1080 ≈ 0.0056, about 6 pixels at a
        // 1080-pixel height; full chromatic is 8/1080.
        Vector(6, LayoutId, new Vector4(aspect, blur * 6f / 1080f, chromatic * 8f / 1080f, shownVisor ? _interferenceShift : 0f));
        Vector(7, SweepAtId, new Vector4(_sweepAt, 0f, 0f, 0f));
        for (int i = 0; i < Bands; i++)
        {
            // Slots past the kept count are zeroed, so bands from earlier frames vanish.
            Vector(8 + i, BandIds[i], i >= count ? default : Band(BandAzimuth[i], BandAlpha[i], aspect, height));
        }

        ScreenOverlays.Active(_piece!, true);
        User.Use(true);
    }

    /// <summary>
    /// The merged colour for a channel: the book's colour, its alpha scaled by the channel's strength
    /// and the given scale; nothing below a trace strength.
    /// </summary>
    private static Color Merged(ScreenChannel channel, float scale)
    {
        float strength = Book.Strength(channel);
        // Below a 0.002 strength the channel returns a zero colour, so its material value stays
        // still.
        return strength < 0.002f
            ? default
            : new Color(Book.R(channel), Book.G(channel), Book.B(channel), Ease.Clamp01(Book.A(channel) * strength * scale));
    }

    /// <summary>
    /// Every edge's band levels, multiplied by the hit flash peak, kept to the strongest
    /// <see cref="Bands"/> and sorted strongest-first. Returns how many were kept.
    /// </summary>
    private static int GatherBands(float now)
    {
        int count = 0;
        float peak = Plugin.HitFlashPeak;
        for (int i = 0; i < Edges.Count; i++)
        {
            EdgeFlashes flashes = Edges[i].Flashes;
            for (int band = 0; band < Bands; band++)
            {
                float value = flashes.Level(band, now) * peak;
                // Trace levels are skipped, and so is anything that, once all six slots are full,
                // does not beat the weakest kept.
                if (value <= 0.003f || (count == Bands && value <= BandAlpha[count - 1]))
                {
                    continue;
                }

                int inserted;
                if (count >= Bands)
                {
                    // When full, the new value replaces the weakest in the last slot and then
                    // moves up.
                    inserted = count - 1;
                }
                else
                {
                    inserted = count;
                    ++count;
                }

                int at = inserted;
                // An insertion sort; the strict comparison keeps an earlier equal band ahead of a
                // later one.
                for (; at > 0 && BandAlpha[at - 1] < value; at--)
                {
                    BandAlpha[at] = BandAlpha[at - 1];
                    BandAzimuth[at] = BandAzimuth[at - 1];
                }

                BandAlpha[at] = value;
                BandAzimuth[at] = flashes.Azimuth(band);
            }
        }

        return count;
    }

    /// <summary>One edge band: its centre on the layer, its rotation and its alpha.</summary>
    private static Vector4 Band(float azimuth, float alpha, float aspect, float height)
    {
        (float screenX, float screenY, float degrees) = Bearing.EdgePoint(azimuth, aspect);
        float spin = degrees * Mathf.Deg2Rad;
        // The band depth in layer units: at a height of 1080 it is 118 / 1080 ≈ 0.109.
        float band = _bandDepth / height;
        Vector3 point = ScreenLayer.At(screenX, screenY);
        // The centre moves half a band depth along the bearing's angle, and the rotation is that
        // angle less 90 degrees.
        return new Vector4(point.x + Mathf.Cos(spin) * band / 2f, point.y + Mathf.Sin(spin) * band / 2f, (degrees - 90f) * Mathf.Deg2Rad, alpha);
    }

    /// <summary>Sets one material colour and its shadow together, only when it changed.</summary>
    private static void Colour(int index, int id, Color colour)
    {
        Vector4 shown = new(colour.r, colour.g, colour.b, colour.a);
        // An exact comparison with the shadow skips the material write when nothing changed.
        if (Same(Shown[index], shown))
        {
            return;
        }

        Shown[index] = shown;
        _material!.SetColor(id, colour);
    }

    /// <summary>The vector twin of <see cref="Colour"/>.</summary>
    private static void Vector(int index, int id, Vector4 value)
    {
        if (Same(Shown[index], value))
        {
            return;
        }

        Shown[index] = value;
        _material!.SetVector(id, value);
    }

    private static bool Same(Vector4 a, Vector4 b) =>
        a.x == b.x && a.y == b.y && a.z == b.z && a.w == b.w;

    /// <summary>
    /// Grab versus layers, against the shader's level-of-detail cap, changed only when it actually
    /// moves: the cap is a per-shader limit, not a material property, so it cannot ride the shadow above.
    /// </summary>
    private static void UseLod(int lod)
    {
        if (_lod == lod)
        {
            return;
        }

        _lod = lod;
        _shader!.maximumLOD = lod;
    }

    /// <summary>Parks the piece; the next showing re-attaches it if the scene respawned since.</summary>
    private static void Park()
    {
        // The piece is deactivated only while it belongs to the current scene generation.
        if (_generation == ScreenLayer.Generation)
        {
            ScreenOverlays.Active(_piece!, false);
        }

        User.Use(false);
    }

    /// <summary>
    /// Builds the piece and renders it once in each level of detail, once per scene generation, so
    /// the first real frame pays no first-render cost.
    /// </summary>
    internal static bool Warm()
    {
        if (!Build())
        {
            return false;
        }

        if (_warmedGeneration == ScreenLayer.Generation)
        {
            return true;
        }

        _warmedGeneration = ScreenLayer.Generation;
        // The piece's active state is restored after the warm-up renders.
        bool shown = _piece!.activeSelf;
        _piece.SetActive(true);
        // Grab renders first and layers last, and _lod records layers, so UseLod matches the cap
        // left on the shader.
        _shader!.maximumLOD = LodGrab;
        ScreenLayer.RenderOnce();
        _shader.maximumLOD = LodLayers;
        ScreenLayer.RenderOnce();
        _lod = LodLayers;
        _piece.SetActive(shown);
        return true;
    }

    /// <summary>
    /// Once per scene generation, after the level has landed and the stack has been used, queues the
    /// build and the warm-up render as <c>ForgeCore.LandingWork</c>, unless this generation is already warm.
    /// </summary>
    private static void AutoWarm()
    {
        // Skipped until the stack is used and the level has landed, after a failure, and when this
        // generation is already warm or already queued.
        if (!_used || _failed || _warmedGeneration == ScreenLayer.Generation && _warmedGeneration >= 0 || _autoGeneration == ScreenLayer.Generation || !GameEventSources.Landed)
        {
            return;
        }

        // Set when the work is queued, so it is queued once per generation even before it runs.
        _autoGeneration = ScreenLayer.Generation;
        const string Mod = "EvtaNix.ForgeCore";
        LandingWork.Add(Mod, "screen-effects-build", () =>
        {
            // Checked again when the work runs, as a build may have failed since it was queued.
            if (!_failed)
            {
                Build();
            }
        });
        LandingWork.Add(Mod, "screen-effects-draw", () =>
        {
            if (!_failed)
            {
                Warm();
            }
        });
    }

    /// <summary>
    /// The piece, its band and interference textures and its material, made on first need and again
    /// whenever the screen layer's generation moves.
    /// </summary>
    private static bool Build()
    {
        if (_failed || !ScreenLayer.Ensure())
        {
            return false;
        }

        // A rebuild happens only when the screen layer's generation moves.
        if (_generation == ScreenLayer.Generation)
        {
            return true;
        }

        try
        {
            // The shader is loaded only once; a null result makes every build throw, which turns
            // the stack off.
            if (!_shaderTried)
            {
                _shaderTried = true;
                _shader = UIKit.LoadShader(BuiltIn, ScreenEffectsShaderBytes.Read, ScreenEffectsShaderBytes.AssetName);
            }

            if (_shader == null)
            {
                throw new InvalidOperationException("its shader is not loaded");
            }

            // The previous generation's material and textures are destroyed before the new ones
            // are made.
            ScreenOverlays.Destroy(_material);
            ScreenOverlays.Destroy(_bandTexture);
            ScreenOverlays.Destroy(_interferenceTexture);
            User.Reset();
            // At least 2, so the interference pattern's height - 1 divisor is never zero.
            int height = Math.Max(2, ScreenLayer.Height);
            // At a height of 1080: w = 486 and h = 118, so the band size is (0.45, about 0.109).
            int w = Math.Max(16, (int)(height * 0.45f));
            int h = _bandDepth = Math.Max(8, (int)(height * 0.11f));
            _bandTexture = ScreenOverlays.Texture("ForgeUI.ScreenEffects.Band", w, h, (x, y) => ScreenPatterns.EdgeFlash(x, y, w, h));
            // x / 127 maps the 128 columns onto 0 to 1.
            _interferenceTexture = ScreenOverlays.Texture("ForgeUI.ScreenEffects.Interference", 128, height, (x, y) => ScreenPatterns.Interference(x / 127f, (float)y / (height - 1), y));
            _bandTexture!.wrapMode = TextureWrapMode.Repeat;
            _interferenceTexture!.wrapMode = TextureWrapMode.Repeat;
            _material = ScreenLayer.Material(_shader, Color.white, Queue);
            _material.SetTexture(BandTexId, _bandTexture);
            _material.SetTexture(InterferenceTexId, _interferenceTexture);
            _material.SetVector(BandSizeId, new Vector4((float)w / height, (float)h / height, 0f, 0f));
            for (int i = 0; i < Shown.Length; i++)
            {
                // The shadows are reset so that the new material gets every value on its next
                // showing instead of matching the old one.
                Shown[i] = new Vector4(-1f, -1f, -1f, -1f);
            }

            _piece = ScreenLayer.Piece(BuiltIn, ScreenLayer.Quad, _material);
            // Widened by the aspect to cover the whole layer.
            _piece.transform.localScale = new Vector3(ScreenLayer.Aspect, 1f, 1f);
            // The piece stays hidden until a tick shows it.
            _piece.SetActive(false);
            _lod = -1;
            _generation = ScreenLayer.Generation;
        }
        catch (Exception error)
        {
            // The failure is permanent: every later Build, Warm and AutoWarm returns at once.
            _failed = true;
            Plugin.Error("ui-screen-effect-stack", "The screen effect stack could not be built and is off (hit edges, visor shade and glow, pushed screen effects): " + error);
            return false;
        }

        return true;
    }
}

/// <summary>The screen effects shader body and the hash of the source it was built from.</summary>
internal static class ScreenEffectsShaderBytes
{
    internal const string SourceSha256 = "d4b6a980666b4c4c77a9e31d0f8377e72625fc71df142a4bd923226f5dff988d";
    internal const string AssetName = "Assets/ForgeUIScreenEffects.shader";

    internal static byte[] Read() =>
        Assets.Embedded("ForgeCore.Shaders.forgeui-screen-effects.shaderbundle");
}
