/*
 * Settings for one puff kind, read by Trail as it moves: PerSecond sets the emit rate until
 * progress reaches StopAt, and each puff goes to Channel if set, else to a Sheet sprite, else
 * nowhere.
 */
using UnityEngine;

namespace ForgeVisual;

/// <summary>One kind of puff a trail trickles out as it travels, with its own rate, life, spread and colour.</summary>
public sealed class TrailPuff
{
    public SpriteSheet? Sheet { get; set; }
    public ParticleChannel? Channel { get; set; }
    public float PerSecond { get; set; } = 14f;
    public float StopAt { get; set; } = 1f;
    public Vector3 Offset { get; set; }
    public float Spread { get; set; }
    public float LiftBySize { get; set; }
    public float Size { get; set; } = 0.5f;
    /// <summary>
    /// A multiplier on the start size, not an absolute size: Size 0.5 with SizeEnd 2 ends at 1.
    /// </summary>
    public float SizeEnd { get; set; } = 2.0f;
    public float SizeJitter { get; set; }
    public float SizeGrowth { get; set; }
    public float Life { get; set; } = 1.0f;
    public float LifeJitter { get; set; }
    public Color Colour0 { get; set; } = Color.white;
    public Color Colour1 { get; set; } = new(1f, 1f, 1f, 0f);
    public Vector3 Velocity { get; set; }
    public Vector3 VelocityJitter { get; set; }
    public float Drag { get; set; }
    public bool Flip { get; set; }
    public float Spin { get; set; }
    public int Priority { get; set; }
}
