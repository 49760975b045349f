using UnityEngine;

namespace ForgeVisual;

/// <summary>
/// The local player's ambient light, shared between holders that each lease its intensity, range and colour.
/// </summary>
public static class Ambient
{
    /// <summary>
    /// Kept so that Bind can tell a new player or light from the old one by native pointer.
    /// </summary>
    private static Player.LocalPlayerAgent? _player;
    private static EffectLight? _light;

    /// <summary>
    /// Compares every component exactly, alpha included.
    /// </summary>
    private static bool SameColor(Color a, Color b)
        => a.r.Equals(b.r) && a.g.Equals(b.g) && a.b.Equals(b.b) && a.a.Equals(b.a);

    /// <summary>
    /// The local player's ambient light values, or null when there is none to hold.
    /// </summary>
    public static AmbientValues? Native
    {
        get
        {
            if (!Bind())
                return null;
            return new AmbientValues(Intensity.Native, Range.Native, LightColor.Native);
        }
    }

    /// <summary>
    /// True while any field is still moving towards a value.
    /// </summary>
    public static bool Fading => Intensity.Moving || Range.Moving || LightColor.Moving || PlayerColor.Moving;

    /// <summary>
    /// The light the game is drawing from, or null when there is none to draw at.
    /// </summary>
    internal static EffectLight? Light => Bind() ? _light : null;

    /// <summary>
    /// A new lease for the given owner, holding whichever fields are given.
    /// </summary>
    public static AmbientLease Lease(string owner, float? brightness = null, float? range = null, Color? color = null, float seconds = 0f)
    {
        AmbientLease lease = new(owner);
        lease.Set(brightness, range, color, seconds);
        return lease;
    }

    /// <summary>
    /// Finds the local player and its ambient light, forgetting every field when either has changed or gone.
    /// </summary>
    internal static bool Bind()
    {
        // Null when there is no local player or it is not a LocalPlayerAgent.
        Player.LocalPlayerAgent? player = ForgeCore.Players.Local?.TryCast<Player.LocalPlayerAgent>();
        EffectLight? light = player?.m_ambientLight;
        // WasCollected catches a wrapper whose native object is gone.
        if (player == null || light == null || player.WasCollected || light.WasCollected)
        {
            Forget();
            return false;
        }
        // The same native objects as before keep every lease. Any other player or light means the
        // held values belong to objects no longer bound.
        if (_light != null && _light.Pointer == light.Pointer && _player!.Pointer == player.Pointer)
            return true;
        Forget();
        _player = player;
        _light = light;
        return true;
    }

    private static void Forget()
    {
        // With nothing bound there is nothing to abandon, so repeated failed binds abandon only
        // once.
        if (_light == null && _player == null)
            return;
        Intensity.Abandon();
        Range.Abandon();
        LightColor.Abandon();
        PlayerColor.Abandon();
        _light = null;
        _player = null;
    }

    internal static void Tick(float deltaSeconds)
    {
        // With no live field, the per-frame Bind is skipped entirely.
        if (!Intensity.Live && !Range.Live && !LightColor.Live && !PlayerColor.Live)
            return;
        // A failed Bind has already abandoned every field.
        if (!Bind())
            return;
        Intensity.Tick(deltaSeconds);
        Range.Tick(deltaSeconds);
        LightColor.Tick(deltaSeconds);
        PlayerColor.Tick(deltaSeconds);
    }

    /// <summary>
    /// These accessors dereference _light and _player unchecked, so they are used only after a
    /// successful Bind.
    /// </summary>
    internal static readonly FieldLeases<float> Intensity = new(() => _light!.Intensity, v => _light!.Intensity = v, Mathf.Lerp, null);

    internal static readonly FieldLeases<float> Range = new(() => _light!.Range, v => _light!.Range = v, Mathf.Lerp, null);

    internal static readonly FieldLeases<Color> LightColor = new(() => _light!.Color, v => _light!.Color = v, Color.Lerp, SameColor);

    internal static readonly FieldLeases<Color> PlayerColor = new(() => _player!.m_ambientLightColor, v => _player!.m_ambientLightColor = v, Color.Lerp, SameColor);
}

/// <summary>
/// The light's three settable fields at once.
/// </summary>
public readonly record struct AmbientValues(float Intensity, float Range, Color Color);

/// <summary>
/// One holder's amounts in the shared fields. Every holder of a shared ambient light keeps one of these rather than writing the light.
///
/// The colour is written to the local player's ambient colour as well.
/// </summary>
public sealed class AmbientLease
{
    private FieldLeases<float>.Entry? _intensity, _range;
    private FieldLeases<UnityEngine.Color>.Entry? _color, _playerColor;
    /// <summary>
    /// Once set, Set and Release do nothing, so a released lease cannot be reused.
    /// </summary>
    private bool _released;

    private bool _placed;
    private UnityEngine.Vector3 _place;
    /// <summary>
    /// The native pointer of the light the position belongs to, so a restore only lands on that
    /// same light.
    /// </summary>
    private nint _placedLight;

    internal AmbientLease(string owner) => Owner = owner;

    public string Owner { get; }

    /// <summary>
    /// True while this lease owns at least one field.
    /// </summary>
    public bool Active => !_released && ((_intensity != null && _intensity.Alive) || (_range != null && _range.Alive) || (_color != null && _color.Alive));

    /// <summary>
    /// The fields this lease still owns, as a bit mask: 1 intensity, 2 range, 4 light colour, 8 player colour.
    /// </summary>
    public int OwnedFields => _released ? 0 :
        Owns(Ambient.Intensity, _intensity, 1) |
        Owns(Ambient.Range, _range, 2) |
        Owns(Ambient.LightColor, _color, 4) |
        Owns(Ambient.PlayerColor, _playerColor, 8);

    private static int Owns<T>(FieldLeases<T> field, FieldLeases<T>.Entry? entry, int bit) where T : struct
        => entry != null && field.Owns(entry) ? bit : 0;

    /// <summary>
    /// Each field may be left null to give it up.
    /// </summary>
    public void Set(float? brightness, float? range, Color? color, float seconds = 0f)
    {
        if (_released) return;
        Hold(Ambient.Intensity, ref _intensity, brightness, seconds);
        Hold(Ambient.Range, ref _range, range, seconds);
        Hold(Ambient.LightColor, ref _color, color, seconds);
        // The one colour is held on both the light and the player.
        Hold(Ambient.PlayerColor, ref _playerColor, color, seconds);
    }

    private static void Hold<T>(FieldLeases<T> field, ref FieldLeases<T>.Entry? entry, T? value, float seconds) where T : struct
    {
        if (value == null)
        {
            if (entry != null)
            {
                // Dropping with the seconds lets the field ease back rather than jump.
                field.Drop(entry, seconds);
                entry = null;
            }
            return;
        }
        // With no light to bind, the entry is discarded, and the field stays unheld until Set is
        // called again.
        entry = Ambient.Bind() ? field.Hold(entry, value.Value, seconds) : null;
    }

    /// <summary>
    /// Gives up every field, easing each back over the same seconds, and puts the light back where it stood.
    /// </summary>
    public void Release(float seconds = 0f)
    {
        if (_released) return;
        // Called before _released is set, because Set does nothing on a released lease.
        Set(null, null, null, seconds);
        _released = true;
        if (_placed)
        {
            EffectLight? light = Ambient.Light;
            // Restored only while the same light is still bound.
            if (light != null && light.Pointer == _placedLight) light.transform.localPosition = _place;
        }
        _placed = false;
    }
}
