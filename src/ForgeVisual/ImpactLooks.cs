/*
 * ImpactLook bundles the optional parts of a hit effect, and Impacts.Play places each part that is
 * set at a hit point, oriented by the surface normal. Sizes are multiplied by the caller's scale
 * and the light flash by strength. Models are drawn from one lazily created pool, which Prepare
 * can fill ahead of time.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ForgeVisual;

// Where a shot lands, drawn in one place. Every field is optional: effect, model, light, decal and shake are
// each played only when set.
public sealed class ImpactLook
{
    public FxHandle Fx { get; set; }
    public ModelHandle Model { get; set; }
    public float ModelScale { get; set; } = 1f;
    public float FxSize { get; set; } = float.NaN;
    public PointLightSpec? Light { get; set; }
    public float LightLift { get; set; }
    public SpriteSheet Decal { get; set; }
    public float DecalSize { get; set; } = 0.3f;
    public Color DecalColour { get; set; } = Color.white;
    public float DecalLife { get; set; } = 20f;
    public float DecalFade { get; set; } = 4f;
    public ShakeSpec? Shake { get; set; }
}

public static class Impacts
{
    private static FxInstancePool _pool;

    /// <summary>
    /// The pool is created on first use and then shared by every look.
    /// </summary>
    private static FxInstancePool Pool => _pool ??= new FxInstancePool("ForgeVisual impacts");

    public static void Play(ImpactLook look, Vector3 point, Vector3 normal, float scale = 1f, float strength = 1f)
    {
        if (look == null) return;
        // A near-zero normal counts as absent: the effect gets a zero direction, the model
        // identity rotation, and the light and decal fall back to world up.
        var hasNormal = normal.sqrMagnitude > 1e-8f;
        var direction = hasNormal ? normal.normalized : Vector3.up;
        if (look.Fx != null) Fx.Play(look.Fx, point, hasNormal ? direction : Vector3.zero, look.FxSize * scale);
        if (look.Model != null)
        {
            // Models come from a shared pool rather than being spawned per hit.
            var instance = Pool.Take(look.Model);
            instance.Place(point, hasNormal ? Quaternion.LookRotation(direction) : Quaternion.identity,
                           look.ModelScale * scale);
            instance.Start();
        }
        // The flash sits LightLift along the direction; with LightLift 0.2 and an upward normal it
        // is 0.2 above the point.
        if (look.Light is { } light) PointLights.Flash(point + direction * look.LightLift, light, Time.time, strength);
        if (look.Decal != null)
            Decals.Shared?.Place(look.Decal, point, direction, look.DecalSize * scale, look.DecalColour, look.DecalLife, look.DecalFade);
        if (look.Shake is { } shake) CameraShake.Shake(point, shake);
    }

    /// <summary>
    /// Looks without a model have nothing to prepare, so an empty sequence is returned; otherwise
    /// the pool readies the requested copies.
    /// </summary>
    public static IEnumerable<object> Prepare(ImpactLook look, int copies)
        => look?.Model == null ? System.Array.Empty<object>() : Pool.Prepare(look.Model, copies);
}
