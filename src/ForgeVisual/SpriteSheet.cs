using System;
using UnityEngine;

namespace ForgeVisual;

/// <summary>
/// A texture cut into a grid of frames, drawn on flat textured quads.
/// </summary>
public sealed class SpriteSheet
{
    /// <summary>
    /// A registered sheet's name. The built-in ones are Forge:soft-dot and Forge:soft-line.
    /// </summary>
    public string Name { get; }

    /// <summary>How is the sheet cut. Columns across, rows down. A one by one sheet is a plain picture.</summary>
    public int Columns { get; }
    /// <summary>How is the sheet cut. Columns across, rows down. A one by one sheet is a plain picture.</summary>
    public int Rows { get; }
    /// <summary>How many cells of the sheet are used, from the top left.</summary>
    public int Frames { get; }

    /// <summary>How the sheet is drawn.</summary>
    public FxBlend Blend { get; }

    /// <summary>Whether its sprites may be faded out first when the screen is crowded.</summary>
    public bool Sheddable { get; }

    private readonly Texture2D _texture;
    private readonly Func<Texture2D> _make;

    private Texture2D _made;
    private Material _alpha;
    private Material _additive;
    private Mesh[] _cells;

    internal readonly int Seen;

    private static readonly NameTable<SpriteSheet> All = new();

    private static readonly string SoftDotName = VisualNames.Join("Forge", "soft-dot");
    private static readonly string SoftLineName = VisualNames.Join("Forge", "soft-line");

    private static SpriteSheet? _softDot;
    private static SpriteSheet? _softLine;

    private SpriteSheet(string name, Texture2D? texture, Func<Texture2D> make,
        int columns, int rows, int frames, FxBlend blend, bool sheddable)
    {
        Name = name;
        _texture = texture;
        _make = make;
        Columns = columns;
        Rows = rows;
        Frames = frames;
        Blend = blend;
        Sheddable = sheddable;
        Seen = ForgeCore.RecordingNames.Of(name);
    }

    /// <summary>
    /// The built-in soft round dot, a single additive cell.
    /// </summary>
    public static SpriteSheet SoftDot => _softDot ??= BuiltIn("soft-dot", Shaders.SoftDot);

    /// <summary>
    /// The built-in long, thin soft streak, a single additive cell.
    /// </summary>
    public static SpriteSheet SoftLine => _softLine ??= BuiltIn("soft-line", Shaders.SoftLine);

    /// <summary>
    /// Register a texture as a named, cuttable, drawable sheet: its name, the shape of
    /// its cells, and how it is drawn. The texture is kept.
    ///
    /// Frames counts cells from the top left; 0 is all of the grid. Sheddable is for
    /// something soft that may be faded out first when many are on at once.
    ///
    /// Null, with the reason logged once, when there is no texture, the grid does not
    /// fit, the pack name is not allowed or the name is taken.
    /// </summary>
    public static SpriteSheet Register(string modId, string name, Texture2D texture,
        int columns, int rows, FxBlend blend, bool sheddable = false, int frames = 0)
    {
        // Without a mod id, the message goes to the core's own log.
        ForgeCore.ModLog Log = ForgeCore.Log.For(string.IsNullOrEmpty(modId) ? "EvtaNix.ForgeCore" : modId);

        if (texture == null)
        {
            Log.ErrorOnce("visual-sprite-sheet-not-registered-no-texture", $"ForgeVisual sprite sheet {name} not registered: no texture.");
            return null!;
        }
        // Frames 0 means every cell, so 0 is allowed here.
        if (columns < 1 || rows < 1 || frames < 0 || frames > columns * rows)
        {
            Log.ErrorOnce("visual-sprite-sheet-not-registered-x-grid", $"ForgeVisual sprite sheet {name} not registered: a {columns} x {rows} grid with {frames} frames does not fit.");
            return null!;
        }
        // The pack is checked only for a name that splits into parts.
        if (VisualNames.TrySplit(name, out string pack, out _, out _))
        {
            string? bad = VisualNames.CheckPack(pack, false);
            if (bad != null)
            {
                Log.ErrorOnce("visual-sprite-sheet-not-registered", $"ForgeVisual sprite sheet {name} not registered: {bad}.");
                return null!;
            }
        }
        ForgeCore.Assets.Keep(texture);
        // A registered sheet draws its given texture. The make function is only for built-ins.
        SpriteSheet sheet = new(name, texture, null!, columns, rows, frames == 0 ? columns * rows : frames, blend, sheddable);
        string? wrong = All.Add(name, sheet);
        if (wrong != null)
        {
            Log.ErrorOnce("visual-sprite-sheet-not-registered", $"ForgeVisual sprite sheet {name} not registered: {wrong}.");
            return null!;
        }
        return sheet;
    }

    /// <summary>
    /// The sheet registered under that name, or null, which is said once.
    /// 'Forge:soft-dot' and 'Forge:soft-line' always give the built-in.
    /// </summary>
    public static SpriteSheet? Get(string name)
    {
        if (name == SoftDotName) return SoftDot;
        if (name == SoftLineName) return SoftLine;
        if (All.TryGet(name, out SpriteSheet? sheet)) return sheet!;
        if (Missing.First("sprite sheet", name))
        {
            Plugin.Logger.ErrorOnce("visual-has-no-sprite-sheet-sprite-sheet", $"ForgeVisual has no sprite sheet {name}: {Missing.Why(name, p => p == "Forge" || SheetPack(p), "sprite sheet")}.");
        }
        return null;
    }

    /// <summary>Whether this pack has put a sprite sheet under any name.</summary>
    private static bool SheetPack(string pack)
    {
        foreach (string everyName in All.Names)
        {
            // The colon is part of the match, so one pack name that begins another does not count.
            if (everyName.StartsWith(pack + ":", StringComparison.Ordinal)) return true;
        }
        return false;
    }

    private static SpriteSheet BuiltIn(string item, Func<Texture2D> make)
    {
        return new SpriteSheet(VisualNames.Join("Forge", item), null, make,
            columns: 1, rows: 1, frames: 1, FxBlend.Additive, sheddable: false);
    }

    internal Texture2D Texture
    {
        get
        {
            if (_texture != null) return _texture;
            // A built-in texture is made on first use and again if the engine collected it.
            if (_made == null || _made.WasCollected) _made = _make();
            return _made;
        }
    }

    /// <summary>One mesh per frame, built once, and again if the engine collected them.</summary>
    internal Mesh[] Cells
    {
        get
        {
            // Only the first mesh is checked for collection. A sheet with no frames keeps its
            // empty array.
            if (_cells != null && (_cells.Length == 0 || !_cells[0].WasCollected)) return _cells;
            Mesh[] made = new Mesh[Frames];
            for (int i = 0; i < made.Length; i++) made[i] = Shaders.Cell(Columns, Rows, i, Name + "#" + i);
            return _cells = made;
        }
    }

    /// <summary>
    /// The material its sprites are drawn with in <paramref name="blend"/>, made on first use and again if the
    /// engine collected it. Null while the particle shader cannot be had.
    /// </summary>
    internal Material Material(FxBlend blend)
    {
        if (blend == FxBlend.Additive)
            return _additive != null && !_additive.WasCollected ? _additive : _additive = Shaders.Make(Texture, blend, Name + " additive");
        return _alpha != null && !_alpha.WasCollected ? _alpha : _alpha = Shaders.Make(Texture, blend, Name + " alpha");
    }
}

/// <summary>
/// What <see cref="SpritePool"/> needs to start one sprite, and all it needs.
/// </summary>
public struct SpriteSpawn
{
    public SpriteSheet Sheet;
    public SpriteFace Face;

    /// <summary>How it is drawn; <see cref="Of"/> starts it at the sheet's own.</summary>
    public FxBlend Blend;

    public Vector3 Position;
    public Vector3 Velocity;

    /// <summary>The outward normal of the surface a floor sprite lies on.</summary>
    public Vector3 Normal;

    /// <summary>Seconds a sprite lives.</summary>
    public float Life;

    /// <summary>Edge length in metres, at the start and at the end, before the cell's own shape.</summary>
    public float Size0, Size1;

    public Color Colour0, Colour1;

    /// <summary>Seconds to wait before the sprite is seen. 0 is none.</summary>
    public float Delay;

    /// <summary>How much of its speed a sprite gives up each second. 0 means none.</summary>
    public float Drag;

    /// <summary>Downward acceleration, in metres per second every second. 0 is none.</summary>
    public float Gravity;

    /// <summary>Radians per second of free turning.</summary>
    public float Spin;

    /// <summary>Where it starts turned, in radians, before <see cref="Spin"/> turns it. NaN is somewhere at random.</summary>
    public float Rotation;

    /// <summary>Which cell to show, for a sprite that stays on one cell. -1 is one at random.</summary>
    public int Cell;

    /// <summary>Go through the cells instead of staying on one.</summary>
    public bool Flip;

    /// <summary>Cells a second while it flips, 0 to spread them over its life; and how many cells it goes through, 0 for all of the sheet.</summary>
    public float FlipFps;
    public int FlipFrames;

    /// <summary>How far into that turn the sprite starts, in seconds.</summary>
    public float FlipPhase;

    /// <summary>A streak's length as a multiple of its size.</summary>
    public float Aspect;

    /// <summary>Metres of extra length per metre a second of speed, on top of Aspect.</summary>
    public float Stretch;

    /// <summary>Fraction of its life before its alpha starts to move toward Colour1's. 0 is none.</summary>
    public float Hold;

    /// <summary>Seconds it takes to fade in. 0 is none.</summary>
    public float FadeIn;

    /// <summary>How it competes for a slot when the shared pool is full.</summary>
    public int Priority;

    /// <summary>
    /// Called with its last position and <see cref="EndScale"/> the frame it ends.
    /// </summary>
    public SpriteEnd? OnEnd;

    /// <summary>The scale handed to <see cref="OnEnd"/>.</summary>
    public float EndScale;

    /// <summary>
    /// A spawn with the given sheet, facing, place, life, sizes and colours, and the
    /// usual defaults for the rest.
    /// </summary>
    public static SpriteSpawn Of(SpriteSheet sheet, SpriteFace face, Vector3 position,
        float life, float size0, float size1, Color colour0, Color colour1) => new()
    {
        Sheet = sheet,
        Face = face,
        Blend = sheet.Blend,
        Position = position,
        Normal = Vector3.up,
        Life = life,
        Size0 = size0,
        Size1 = size1,
        Colour0 = colour0,
        Colour1 = colour1,
        Rotation = float.NaN,
        Cell = -1,
        Aspect = 1f,
        FadeIn = 0.06f,
        EndScale = 1f,
    };
}

/// <summary>
/// A handle to one sprite. It stops being current once the sprite ends or is killed
/// and its slot is reused.
/// </summary>
public readonly struct Sprite
{
    /// <summary>
    /// A sprite that was not taken. <see cref="SpritePool.Kill"/>, <see cref="SpritePool.Move"/>,
    /// <see cref="SpritePool.Recolour"/>, <see cref="SpritePool.Resize"/> and <see cref="SpritePool.Turn"/>
    /// all accept this and do nothing.
    /// </summary>
    public static readonly Sprite None = new(-1, 0, null!);

    internal readonly int Slot;
    internal readonly int Generation;

    /// <summary>Null for one of the shared pool's own sprites.</summary>
    internal readonly DecalRing Ring;

    internal Sprite(int slot, int generation, DecalRing ring)
    {
        Slot = slot;
        Generation = generation;
        Ring = ring;
    }

    /// <summary>Whether the sprite is still current.</summary>
    public bool Alive => Slot >= 0 && SpritePool.IsCurrent(this);
}

internal sealed class SpriteParticle
{
    // ----- body

    internal Transform T = null!;
    internal MeshRenderer R = null!;
    internal MeshFilter F = null!;
    internal bool Live;
    /// <summary>Whether it has been stepped once since it started.</summary>
    internal bool Shown;

    /// <summary>No velocity and no fading: someone carries it.</summary>
    internal bool Attached;
    internal bool Drawn;

    // ----- what it is

    internal SpriteSheet Sheet = null!;
    internal SpriteFace Face;
    internal Vector3 Pos;
    internal Vector3 Vel;

    /// <summary>The surface's outward normal, of a floor sprite.</summary>
    internal Vector3 Normal;
    internal float Drag;
    internal float Gravity;
    internal float Spin;

    /// <summary>Where it starts turned. <see cref="Spin"/> goes on from here.</summary>
    internal float Rot;
    internal float Born;
    internal float Last;

    /// <summary>How long the sprite is seen for. So Born + Life is where it ends.</summary>
    internal float Life;

    /// <summary>Where the flip's clock starts: Born less the spawn's FlipPhase.</summary>
    internal float T0;
    internal float FlipFps;

    /// <summary>Edge length at each end, in metres, before the cell's own shape.</summary>
    internal float Size0, Size1;

    /// <summary>The same as <see cref="SpriteSpawn.Aspect"/> and <see cref="SpriteSpawn.Stretch"/>.</summary>
    internal float Aspect;
    internal float Stretch;

    /// <summary>The same as <see cref="SpriteSpawn.Hold"/> and <see cref="SpriteSpawn.FadeIn"/>.</summary>
    internal float Hold;
    internal float FadeIn;

    /// <summary>
    /// A random draw that decides how soon it is faded out when sprites are shed.
    /// </summary>
    internal float Cut;

    /// <summary>The scale the OnEnd gets.</summary>
    internal float EndScale;
    internal int FlipCount;
    internal int Cell;

    internal Color C0, C1;

    internal SpriteEnd? OnEnd;

    // ----- what was last put on the transform and the renderer

    internal Vector3 PlacedAt;
    internal float PlacedTurn;
    internal float PlacedSize;
    internal Color Tint;

}

/// <summary>
/// The shared pool of sprites, and the decal rings made from it.
///
/// Each sprite is a single quad with a renderer of its own.
/// </summary>
public static class SpritePool
{
    public const int Capacity = 256;
    /// <summary>
    /// Alpha at or below this is not drawn and not counted toward coverage.
    /// </summary>
    private const float InvisibleAlpha = 0.004f;

    private static readonly SpriteParticle[] All = new SpriteParticle[Capacity];
    private static readonly SlotBook Book = new(Capacity);

    /// <summary>
    /// A fixed seed: the same run of numbers on every start.
    /// </summary>
    private static readonly FxRandom Random = new(0x9E3779B9u);

    private static DecalRing[] _rings = new DecalRing[4];
    private static int _ringCount;

    private static MaterialPropertyBlock? _block;
    private static int _colorId;
    private static bool _ready;
    private static bool _failed;

    /// <summary>Holds every sprite as a child, which is all it is for.</summary>
    private static GameObject? _root;

    /// <summary>
    /// How much of the sheddable sprites is faded out, worked out at the end of each
    /// tick from the coverage the sprites on screen asked for.
    /// </summary>
    private static float _shed;

    /// <summary>How many pixels the sprites on the shown screen cover, this pass: sheddable, and not.</summary>
    private static float _covTotal;
    private static float _covShed;

    /// <summary>How many of the shared pool's slots are taken.</summary>
    public static int Live => Book.LiveCount;

    /// <summary>A random number from the pool's own generator.</summary>
    public static float Rnd() => Random.Next();
    /// <summary>A random number between low and high, from the pool's own generator.</summary>
    public static float Range(float low, float high) => Random.Range(low, high);

    /// <summary>Starts a sprite that moves and fades on its own. <see cref="Sprite.None"/> if there was no room.</summary>
    public static Sprite Emit(in SpriteSpawn s)
    {
        if (!Ready() || s.Sheet == null) return Sprite.None;
        // reused means a live sprite was pushed out of this slot. It is hidden and its OnEnd is
        // never run.
        int slot = Book.Take(s.Priority, pinned: false, out bool reused);
        if (slot < 0) return Sprite.None;

        SpriteParticle p = All[slot];
        // The old occupant's renderer is hidden before the slot is set up again.
        if (reused) Hide(p);
        Start(p, in s, Scene.Now);
        // The generation is read after Take, so the handle matches the new occupant and not the
        // one it replaced.
        return new Sprite(slot, Book.Generation(slot), null!);
    }

    /// <summary>
    /// A sprite somebody carries from place to place and sets the look of, and is told
    /// to go, and until then is neither fading nor pushed around.
    ///
    /// It lives until it is killed. Place it with <see cref="Move"/> before the first frame.
    /// </summary>
    public static Sprite Attach(in SpriteSpawn s)
    {
        if (!Ready() || s.Sheet == null) return Sprite.None;
        // An attached sprite asks with the highest priority there is.
        int slot = Book.Take(int.MaxValue, pinned: true, out bool reused);
        if (slot < 0) return Sprite.None;

        SpriteParticle p = All[slot];
        if (reused) Hide(p);
        Start(p, in s, Scene.Now);
        p.Attached = true;
        return new Sprite(slot, Book.Generation(slot), null!);
    }

    /// <summary>Where a sprite is, and where it is going.</summary>
    public static void Move(Sprite sprite, Vector3 position, Vector3 velocity)
    {
        if (!TryGet(sprite, out SpriteParticle? p)) return;
        p!.Pos = position;
        p.Vel = velocity;
    }

    /// <summary>Set both ends to one size, and the aspect.</summary>
    public static void Resize(Sprite sprite, float size, float aspect)
    {
        if (!TryGet(sprite, out SpriteParticle? p)) return;
        p!.Size0 = p.Size1 = size;
        p.Aspect = aspect;
    }

    public static void Recolour(Sprite sprite, Color colour)
    {
        if (!TryGet(sprite, out SpriteParticle? p)) return;
        p!.C0 = p.C1 = colour;
    }

    /// <summary>Set its turn, in radians, which its Spin goes on from.</summary>
    public static void Turn(Sprite sprite, float radians)
    {
        if (!TryGet(sprite, out SpriteParticle? p)) return;
        p!.Rot = radians;
    }

    public static void Kill(Sprite sprite)
    {
        if (!TryGet(sprite, out SpriteParticle? p)) return;
        // A ring's sprite is freed in the ring's own slots. Kill never runs OnEnd.
        if (sprite.Ring != null)
        {
            sprite.Ring.Kill(sprite.Slot);
            return;
        }
        Hide(p!);
        Book.Free(sprite.Slot);
    }

    /// <summary>
    /// A ring of decals with slots of its own, ticked with the pool. Null if the pool
    /// could not be made.
    /// </summary>
    public static DecalRing CreateDecals(int capacity)
    {
        if (!Ready()) return null!;
        DecalRing made = new(capacity, _root!.transform);
        // The ring list doubles when it is full: 4, 8, 16.
        if (_ringCount == _rings.Length) Array.Resize(ref _rings, _ringCount * 2);
        _rings[_ringCount++] = made;
        return made;
    }

    /// <summary>
    /// Shows every sheet once, faintly and briefly, so its first real use does not hitch.
    /// </summary>
    public static void Warm(Vector3 at, params SpriteSheet[]? sheets)
    {
        if (!Ready()) return;
        Color clear = new(1f, 1f, 1f, 0.03f);
        foreach (SpriteSheet? sheet in sheets!)
        {
            if (sheet == null) continue;
            // Alpha 0.03 is above InvisibleAlpha, so the sprite really is drawn and its mesh and
            // material are used.
            SpriteSpawn s = SpriteSpawn.Of(sheet, SpriteFace.Camera, at, 0.3f, 0.05f, 0.05f, clear, clear);
            s.Cell = 0;
            // The lowest priority there is, so a warming sprite competes as weakly as possible for
            // a slot.
            s.Priority = int.MinValue;
            Emit(in s);
        }
    }

    // ----- internals

    internal static bool IsCurrent(Sprite sprite)
    {
        if (sprite.Ring != null) return sprite.Ring.IsCurrent(sprite);
        // After a Rebuild, _ready is false until Ready runs again, so every handle from before it
        // fails.
        return _ready && sprite.Slot < Capacity && Book.Live(sprite.Slot)
            && Book.Generation(sprite.Slot) == sprite.Generation;
    }

    private static bool TryGet(Sprite sprite, out SpriteParticle? p)
    {
        p = null;
        if (sprite.Slot < 0 || !IsCurrent(sprite)) return false;
        p = sprite.Ring != null ? sprite.Ring.At(sprite.Slot) : All[sprite.Slot];
        return true;
    }

    internal static SpriteParticle MakeParticle(Transform parent)
    {
        GameObject part = new("sprite");
        part.transform.SetParent(parent, false);
        MeshFilter filter = part.AddComponent<MeshFilter>();
        MeshRenderer renderer = part.AddComponent<MeshRenderer>();
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        renderer.enabled = false;
        return new SpriteParticle { T = part.transform, R = renderer, F = filter };
    }

    private static bool Ready()
    {
        // Once the shader could not be had, the pool is never tried again.
        if (_ready && _root != null && !_root.WasCollected) return true;
        if (_failed) return false;
        // The root is gone: forget everything and make it again.
        if (_ready) Rebuild();
        // Without the particle shader, nothing is made and _failed stays set.
        if (Shaders.Particle == null) { _failed = true; return false; }

        _root = new GameObject("ForgeVisual sprites");
        // The root and all its sprites live across scene loads.
        UnityEngine.Object.DontDestroyOnLoad(_root);
        ForgeCore.Assets.Keep(_root);
        // After a Rebuild, all new particles are made. The old ones are dropped with the old root.
        for (int i = 0; i < Capacity; i++) All[i] = MakeParticle(_root.transform);

        _colorId = Shader.PropertyToID("_Color");
        _block = new MaterialPropertyBlock();
        _ready = true;
        return true;
    }

    /// <summary>Forgets every sprite and ring, so that they are made again.</summary>
    private static void Rebuild()
    {
        _ready = false;
        Book.Clear();
        // Old rings are dropped, not ticked. Decals.Shared makes a new one once its old ring is no
        // longer Alive.
        _ringCount = 0;
    }

    /// <summary>Sets a particle up from a spawn.</summary>
    internal static void Start(SpriteParticle p, in SpriteSpawn s, float now)
    {
        Mesh[] cells = s.Sheet.Cells;
        // With a Delay, Born is in the future. Step returns early, neither moving nor drawing it,
        // until then.
        float t0 = now + s.Delay;
        p.Live = true;
        p.Shown = p.Drawn = p.Attached = false;
        p.Sheet = s.Sheet;
        p.Face = s.Face;
        p.Pos = s.Position;
        p.Vel = s.Velocity;
        p.Normal = s.Normal.sqrMagnitude > 1e-6f ? s.Normal : Vector3.up;
        p.Drag = s.Drag;
        p.Gravity = s.Gravity;
        p.Spin = s.Spin;
        // NaN means a random start between 0 and two pi.
        p.Rot = float.IsNaN(s.Rotation) ? Random.Next() * (2f * MathF.PI) : s.Rotation;
        p.Born = p.Last = t0;
        // FlipPhase moves the flip's clock back. A phase of 0.25 at 12 cells a second starts 3
        // cells in.
        p.T0 = t0 - s.FlipPhase;
        // The floor keeps age / Life from dividing by zero in Step.
        p.Life = Math.Max(0.01f, s.Life);
        p.Size0 = s.Size0;
        p.Size1 = s.Size1;
        p.Aspect = s.Aspect;
        p.Stretch = s.Stretch;
        p.Hold = s.Hold;
        p.FadeIn = s.FadeIn;
        p.C0 = s.Colour0;
        p.C1 = s.Colour1;
        p.Cut = Random.Next();
        p.OnEnd = s.OnEnd;
        p.EndScale = s.EndScale;
        p.R.sharedMaterial = s.Sheet.Material(s.Blend);
        // A flipping sprite starts on the first cell; any other stays on the one asked
        // for, or on one at random.
        if (s.Flip)
        {
            // A FlipFrames larger than the sheet is cut down to its frame count.
            p.FlipCount = s.FlipFrames > 0 ? Math.Min(s.FlipFrames, cells.Length) : cells.Length;
            p.FlipFps = s.FlipFps;
            p.Cell = 0;
        }
        else
        {
            p.FlipCount = 0;
            p.FlipFps = 0f;
            // The modulo wraps a Cell past the sheet's end back into it, and keeps a random pick
            // within the sheet.
            p.Cell = s.Cell >= 0 ? s.Cell % cells.Length : (int)(Random.Next() * cells.Length) % cells.Length;
        }
        p.F.sharedMesh = cells[p.Cell];
        // The renderer stays off until Step first decides to draw it.
        p.R.enabled = false;
        p.PlacedTurn = float.NaN;
        // NaN here and in PlacedTurn forces Step to set the colour and the place the first time.
        p.Tint.a = float.NaN;
    }

    private static void Hide(SpriteParticle p)
    {
        p.Live = p.Shown = p.Drawn = false;
        if (p.R != null && !p.R.WasCollected) p.R.enabled = false;
    }

    internal static void Tick(float now)
    {
        if (!_ready) return;
        // The root was destroyed. State is cleared here and remade on the next call that needs
        // Ready.
        if (_root == null || _root.WasCollected) { Rebuild(); return; }

        // Nothing live anywhere: the coverage and the shed are nothing.
        if (Book.LiveCount == 0 && _ringCount == 0)
        {
            _shed = _covShed = _covTotal = 0f;
            return;
        }

        _covTotal = _covShed = 0f;
        if (Book.LiveCount > 0)
        {
            for (int i = 0; i < Capacity; i++)
            {
                SpriteParticle p = All[i];
                if (!p.Live) continue;
                if (!Step(p, now))
                {
                    // The slot is freed before OnEnd runs, so a callback that emits may be given
                    // this same slot. Its position and scale are read as arguments before the
                    // callback starts.
                    Book.Free(i);
                    Ended(p);
                }
            }
        }
        for (int i = 0; i < _ringCount; i++) _rings[i].Tick(now);

        // Worked out from this tick's coverage, and applied on the next tick.
        _shed = Overdraw.Shed(_covTotal, _covShed, Overdraw.ScreenBudget);
    }

    /// <summary>
    /// Runs a sprite's OnEnd, the frame it ends. A failure is logged once.
    /// </summary>
    internal static void Ended(SpriteParticle p)
    {
        SpriteEnd? on = p.OnEnd;
        if (on == null) return;
        try { on(p.Pos, p.EndScale); }
        catch (Exception e) { Plugin.Logger.ErrorOnce("visual-sprite-end-failed", "A ForgeVisual sprite's OnEnd callback failed: " + e); }
    }

    /// <summary>Moves a sprite on however long the frame took. False once it is over.</summary>
    internal static bool Step(SpriteParticle p, float now)
    {
        float age = now - p.Born;
        if (age < 0f) return true;
        // An attached sprite never ages. Born is moved up to now on every step, so age stays 0, it
        // never reaches Life, the fade-in is skipped and f below is 0.
        if (p.Attached) { p.Born = now; age = 0f; }          // an attached sprite never ages
        else if (age >= p.Life) { Hide(p); return false; }

        // On the first step dt is 0, so a sprite is drawn where it was spawned before velocity
        // moves it.
        if (!p.Shown) { p.Shown = true; p.Last = now; }      // the first frame's place is pushed nowhere
        // A long frame is counted as at most 0.1 seconds. After a 0.5 second hitch, a sprite moves
        // only as far as it would in 0.1.
        float dt = Mathf.Clamp(now - p.Last, 0f, 0.1f);
        p.Last = now;

        if (!p.Attached)
        {
            // Drag takes off a share of the speed each step. Drag 2 with dt 0.05 keeps 0.9 of it.
            // The floor of 0 stops a sprite rather than turning it back when Drag times dt is over
            // 1.
            if (p.Drag > 0f) p.Vel *= Math.Max(0f, 1f - p.Drag * dt);
            p.Vel.y -= p.Gravity * dt;
            p.Pos += p.Vel * dt;
        }

        float f = p.Attached ? 0f : age / p.Life;            // progress through the life, 0 to 1
        // An ease-out: size moves fast at first and settles at the end. At f 0.5, ease is 0.75, so
        // size is three quarters of the way to Size1.
        float ease = 1f - (1f - f) * (1f - f);
        float size = p.Size0 + (p.Size1 - p.Size0) * ease;

        // Alpha waits until Hold and then goes from Colour0's to Colour1's over the rest of the
        // life. With Hold 0.6 and f 0.8, past is 0.5. The Max keeps a Hold of 1 from dividing by
        // zero.
        float past = f < p.Hold ? 0f : (f - p.Hold) / Math.Max(0.0001f, 1f - p.Hold);
        // With FadeIn 0.06 and age 0.03, the sprite is at half its alpha.
        float fadeIn = p.FadeIn > 0f && !p.Attached ? Math.Min(1f, age / p.FadeIn) : 1f;
        Color tint = new(p.C0.r + (p.C1.r - p.C0.r) * f,
            p.C0.g + (p.C1.g - p.C0.g) * f,
            p.C0.b + (p.C1.b - p.C0.b) * f,
            (p.C0.a + (p.C1.a - p.C0.a) * past) * fadeIn);

        Vector3 eye = Scene.Eye;
        // Coverage is counted before the shed fade below, so shedding does not lower the coverage
        // that decided it. Only visible camera-facing sprites count.
        if (tint.a > InvisibleAlpha && p.Face == SpriteFace.Camera)
        {
            float cov = Overdraw.Coverage(size, (p.Pos - eye).magnitude, Scene.TanHalfFov);
            _covTotal += cov;
            if (p.Sheet.Sheddable) _covShed += cov;
        }
        // _shed is the value worked out at the end of the last tick.
        if (p.Sheet.Sheddable) tint.a *= Overdraw.Fade(p.Cut, _shed);

        // A sprite too faint to see is not drawn but stays live and keeps moving, so it can come
        // back as its alpha rises.
        if (tint.a <= InvisibleAlpha)
        {
            if (p.Drawn) { p.Drawn = false; p.R.enabled = false; }
            return true;
        }

        if (p.FlipCount > 0)
        {
            // At a set rate, the cell wraps round FlipCount. The second modulo keeps it at 0 or
            // more when now is before T0, which a negative FlipPhase allows. At 12 cells a second
            // with 4 cells, 0.5 seconds in is 6, so cell 2. Without a rate, the cells are spread
            // over the life: f 0.6 with 4 cells is cell 2, and the Min keeps f near 1 on the last
            // cell.
            int cell = p.FlipFps > 0f
                ? (((int)((now - p.T0) * p.FlipFps) % p.FlipCount) + p.FlipCount) % p.FlipCount
                : Math.Min(p.FlipCount - 1, (int)(f * p.FlipCount));
            if (cell != p.Cell)
            {
                p.Cell = cell;
                p.F.sharedMesh = p.Sheet.Cells[cell];
            }
        }

        switch (p.Face)
        {
            case SpriteFace.Floor:
            {
                // A flat quad facing along the surface normal. The transform is set
                // again only when its turn, its size or its place changed.
                float turn = p.Rot + age * p.Spin;
                // Start sets PlacedTurn to NaN. NaN never equals a number, so the first step
                // always places the quad.
                if (turn != p.PlacedTurn || size != p.PlacedSize
                    || p.Pos.x != p.PlacedAt.x || p.Pos.y != p.PlacedAt.y || p.Pos.z != p.PlacedAt.z)
                {
                    p.PlacedTurn = turn;
                    p.PlacedSize = size;
                    p.PlacedAt = p.Pos;
                    // LookRotation cannot aim a tangent straight up or down.
                    Vector3 upref = Math.Abs(p.Normal.y) > 0.98f ? Vector3.forward : Vector3.up;
                    p.T.SetPositionAndRotation(p.Pos,
                        Quaternion.LookRotation(p.Normal, upref) * Quaternion.Euler(0f, 0f, turn * Mathf.Rad2Deg));
                    p.T.localScale = new Vector3(size, size, 1f);
                }
                break;
            }
            case SpriteFace.Streak:
            {
                // Stretched along its motion, trailing behind its position, facing away
                // from the eye.
                float speed = p.Vel.magnitude;
                // back points against the motion. A sprite with no speed trails upward.
                Vector3 back = speed > 1e-3f ? p.Vel * (-1f / speed) : Vector3.up;
                // Size 0.1, Aspect 3, speed 10 and Stretch 0.02 give 0.3 + 0.2 = 0.5 metres. It is
                // never shorter than 0.01.
                float length = Math.Max(size * p.Aspect + speed * p.Stretch, 0.01f);
                Vector3 toward = p.Pos - eye;
                Vector3 look = toward.sqrMagnitude > 1e-4f ? toward : Vector3.forward;
                // The centre is moved half a length back, so the head sits at Pos. Up along back
                // lays the quad's y, its length, along the motion.
                p.T.SetPositionAndRotation(p.Pos + back * (length * 0.5f), Quaternion.LookRotation(look, back));
                p.T.localScale = new Vector3(size, length, 1f);

                break;
            }
            default:
            {
                Vector3 toward = p.Pos - eye;
                Quaternion face = toward.sqrMagnitude > 1e-4f ? Quaternion.LookRotation(toward) : Quaternion.identity;
                p.T.SetPositionAndRotation(p.Pos, face * Quaternion.Euler(0f, 0f, (p.Rot + age * p.Spin) * Mathf.Rad2Deg));
                p.T.localScale = new Vector3(size, size, 1f);

                break;
            }
        }
        // Start sets Tint.a to NaN, so the first drawn step always sets the colour. After that,
        // the property block is set only when the colour changes.
        if (tint.r != p.Tint.r || tint.g != p.Tint.g || tint.b != p.Tint.b || tint.a != p.Tint.a)
        {
            p.Tint = tint;
            _block!.SetColor(_colorId, tint);
            p.R.SetPropertyBlock(_block);
        }
        if (!p.Drawn) { p.Drawn = true; p.R.enabled = true; }
        return true;
    }


    /// <summary>
    /// Hides every sprite and frees every slot, in the shared pool and in the rings.
    /// </summary>
    internal static void Clear()
    {
        if (!_ready) return;
        for (int i = 0; i < Capacity; i++) Hide(All[i]);
        Book.Clear();
        for (int i = 0; i < _ringCount; i++) _rings[i].Clear();
        _shed = 0f;
    }

    /// <summary>
    /// The ground under <c>at</c>, found by a short ray down and lifted a little off it,
    /// with its normal. Where there is nothing to stand on, <c>at</c> lifted the same,
    /// and up as the normal.
    /// </summary>
    public static Vector3 Settle(Vector3 at, out Vector3 normal)
    {
        // The ray starts 0.4 above and goes 1.6 down, so it finds ground from 0.4 above at to 1.2
        // below it.
        if (Physics.Raycast(at + Vector3.up * 0.4f, Vector3.down, out RaycastHit hit, 1.6f,
            Scene.WorldMask, QueryTriggerInteraction.Ignore))
        {
            normal = hit.normal;
            return hit.point + hit.normal * 0.035f;
        }
        normal = Vector3.up;
        return at + Vector3.up * 0.035f;
    }

}

/// <summary>
/// A ring of flat, textured quads that lie on a surface: decals, with any
/// <see cref="SpriteSheet"/> as their picture. Its slots are its own.
/// </summary>
public sealed class DecalRing
{
    /// <summary>What the wall is lifted by, so the quad never z-fights it.</summary>
    public const float Lift = 0.02f;

    private readonly SpriteParticle[] _marks;
    private readonly DecalSlots _slots;

    internal DecalRing(int capacity, Transform parent)
    {
        // A ring always has at least one slot.
        _slots = new DecalSlots(Math.Max(1, capacity));
        _marks = new SpriteParticle[_slots.Capacity];
        for (int i = 0; i < _marks.Length; i++) _marks[i] = SpritePool.MakeParticle(parent);
    }

    public int Capacity => _marks.Length;
    /// <summary>How many of them are taken, this frame's.</summary>
    public int Live => _slots.LiveCount;

    /// <summary>
    /// One decal: a floor sprite lying where it landed, for its life and no longer,
    /// and gone after it.
    /// </summary>
    public Sprite Place(in SpriteSpawn s)
    {
        if (s.Sheet == null || !Alive) return Sprite.None;
        // The recorder gets the fade length as the part of the life after Hold: Life 10 with Hold
        // 0.8 is 2 seconds.
        if (ForgeCore.Recording.Watched)
        {
            ForgeCore.Recording.Effect(new ForgeCore.ShownEffect(ForgeCore.ShownKind.Decal, s.Sheet.Seen, 0,
                s.Position, s.Normal, s.Size0, s.Colour0, true,
                s.Life, s.Life * (1f - s.Hold), null));
        }

        int slot = _slots.Take();
        SpriteParticle p = _marks[slot];
        SpritePool.Start(p, in s, Scene.Now);
        // A decal is a floor decal, whichever the sheet or the caller asked.
        p.Face = SpriteFace.Floor;
        return new Sprite(slot, _slots.Generation(slot), this);
    }

    /// <summary>The plain call a mod makes: a sheet, where, which way up, how big, what colour, how long, and how long it takes to fade.</summary>
    public Sprite Place(SpriteSheet sheet, Vector3 point, Vector3 normal, float size, Color colour, float life, float fade, int cell = -1)
    {
        if (sheet == null) return Sprite.None;
        // A zero normal falls back to up. Any other is made unit length, so Lift is in metres.
        Vector3 n = normal.sqrMagnitude > 1e-6f ? normal.normalized : Vector3.up;
        Color gone = colour;
        gone.a = 0f;
        // Lifted off the surface along the normal. The size stays the same, and the colour fades
        // to the same colour with alpha 0.
        SpriteSpawn s = SpriteSpawn.Of(sheet, SpriteFace.Floor, point + n * Lift, life, size, size, colour, gone);
        s.Normal = n;
        s.Cell = cell;
        s.Hold = DecalMath.Hold(life, fade);
        return Place(in s);
    }

    /// <summary>
    /// The ring counts as gone once its first renderer was collected.
    /// </summary>
    public bool Alive => _marks.Length == 0 || (_marks[0].R != null && !_marks[0].R.WasCollected);

    internal bool IsCurrent(Sprite sprite) => _slots.Current(sprite.Slot, sprite.Generation);
    internal SpriteParticle At(int slot) => _marks[slot];
    internal void Kill(int slot)
    {
        SpriteParticle p = _marks[slot];
        p.Live = p.Shown = p.Drawn = false;
        if (p.R != null && !p.R.WasCollected) p.R.enabled = false;
        _slots.End(slot);
    }

    // ----- the tick

    internal void Tick(float now)
    {
        for (int i = 0; i < _marks.Length; i++)
        {
            if (!_marks[i].Live) continue;
            if (!SpritePool.Step(_marks[i], now))
            {
                _slots.End(i);
                SpritePool.Ended(_marks[i]);
            }
        }
    }

    internal void Clear()
    {
        foreach (SpriteParticle p in _marks)
        {
            p.Live = p.Shown = p.Drawn = false;
            if (p.R != null && !p.R.WasCollected) p.R.enabled = false;
        }
        _slots.Clear();
    }
}

/// <summary>
/// Marks on the world and where a surface is, the two things a mod can ask of
/// decals. The pool itself is <see cref="SpritePool"/>'s business, and a ring of
/// your own with <see cref="SpritePool.CreateDecals"/> if the shared one's cap is
/// not where you want a limit.
/// </summary>
public static class Decals
{
    /// <summary>The places the shared ring may have showing at once.</summary>
    public const int SharedCapacity = 128;

    private static DecalRing? _shared;

    /// <summary>
    /// The shared ring, made the first time it is asked for, and again once its
    /// objects are gone.
    /// </summary>
    public static DecalRing Shared => _shared != null && _shared.Alive ? _shared : _shared = SpritePool.CreateDecals(SharedCapacity);

    internal static void Prepare() => _ = Shared;

    /// <summary>
    /// Where a ray hits the world and the surface's normal there, triggers ignored.
    /// False, with both zero, where it hits nothing.
    /// </summary>
    public static bool Stick(Vector3 from, Vector3 direction, float reach, out Vector3 point, out Vector3 normal)
    {
        // A zero direction or a reach of 0 or less hits nothing, without casting.
        if (direction.sqrMagnitude > 1e-8f && reach > 0f
            && Physics.Raycast(from, direction, out RaycastHit hit, reach, Scene.WorldMask, QueryTriggerInteraction.Ignore))
        {
            point = hit.point;
            normal = hit.normal;
            return true;
        }
        point = normal = Vector3.zero;
        return false;
    }
}

/// <summary>
/// A mesh cut from another, with the sub-mesh each triangle came from, and an
/// optional shadow that is destroyed with it.
/// </summary>
public sealed class SurfaceSplit
{
    internal SurfaceSplit(Mesh source, Mesh result, int[] originSubMesh, int[] group)
    {
        Source = source;
        Result = result;
        OriginSubMesh = originSubMesh;
        Group = group;
    }

    public Mesh Source { get; }

    /// <summary>The mesh that was cut.</summary>
    public Mesh Result { get; }

    /// <summary>
    /// One per triangle, the sub-mesh of <see cref="Source"/> it was cut out of.
    /// </summary>
    public int[] OriginSubMesh { get; }

    /// <summary>
    /// How <see cref="Result"/>'s sub-meshes are grouped.
    /// </summary>
    public int[] Group { get; }

    /// <summary>A second split that goes with this one, destroyed with it.</summary>
    public SurfaceSplit? Shadow { get; internal set; }

    /// <summary>The object that shows the shadow, destroyed with this.</summary>
    public GameObject? ShadowObject { get; internal set; }

    public void Destroy()
    {
        // Source is left alone. Only the cut mesh, the shadow split and its object are destroyed.
        if (ShadowObject != null) UnityEngine.Object.Destroy(ShadowObject);
        Shadow?.Destroy();
        if (Result != null) UnityEngine.Object.Destroy(Result);
    }
}
