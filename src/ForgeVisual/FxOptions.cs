using UnityEngine;

namespace ForgeVisual;

/// <summary>How a registered effect prefab is played: its size and scale, how long it lives, how it lies, how many
/// copies it keeps, when it is culled, and the light it brings. A slot file's keys fill these.</summary>
public sealed class FxOptions
{
    /// <summary>The size the prefab has at scale 1, so a size asked for at play scales it; NaN where it has none.</summary>
    public float DefaultSize { get; set; } = float.NaN;

    /// <summary>Drawn as a line between two points rather than at one.</summary>
    public bool Line { get; set; }

    /// <summary>How long a held effect keeps emitting after its last touch.</summary>
    public float HoldSeconds { get; set; }

    /// <summary>A scale applied on top of the size.</summary>
    public float BaseScale { get; set; } = 1f;

    /// <summary>Seconds a played copy lives; 0 lives until its particles are gone, at most <see cref="Linger"/>.</summary>
    public float Seconds { get; set; }

    /// <summary>The prefab's up axis, rather than its forward one, points along the direction it is played with.</summary>
    public bool AxisUp { get; set; }

    /// <summary>Metres between the pieces of a line effect.</summary>
    public float Spacing { get; set; }

    /// <summary>How many copies may play at once; the oldest gives way to a new one.</summary>
    public int Copies { get; set; } = 16;

    /// <summary>A laser line's head prefab.</summary>
    public string LaserHead { get; set; }

    /// <summary>A laser line's body prefabs.</summary>
    public string[] LaserBodies { get; set; }

    /// <summary>Metres a laser body piece covers.</summary>
    public float LaserTile { get; set; }

    /// <summary>Metres over which a line fades at its far end.</summary>
    public float EndFade { get; set; }

    /// <summary>Seconds a copy without its own <see cref="Seconds"/> is kept at most while its particles die out.</summary>
    public float Linger { get; set; } = 8f;

    /// <summary>Drawn from any distance and direction; null leaves it to the kind of effect: lines are, the rest are
    /// culled.</summary>
    public bool? AlwaysDraw { get; set; }

    /// <summary>Metres beyond which the effect is culled, in place of the player's setting; 0 keeps the setting.</summary>
    public float CullDistance { get; set; }

    /// <summary>A point light flashed with every play.</summary>
    public PointLightSpec? Light { get; set; }

    /// <summary>Seconds after the play that its light comes on.</summary>
    public float LightDelay { get; set; }

    /// <summary>The effect's centre in its own space, at scale 1, where culling measures from.</summary>
    public Vector3? Centre { get; set; }

    /// <summary>The box the effect fills in its own space, at scale 1, which culling measures to the edge of.</summary>
    public Bounds? Body { get; set; }
}
