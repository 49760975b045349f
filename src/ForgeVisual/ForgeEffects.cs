using System.Text.Json;

namespace ForgeVisual;

/// <summary>
/// A forge effect prefab: its item name, whether it is drawn as a line, its default size
/// (NaN where it has none) and how long it is held.
/// </summary>
readonly record struct ForgeEffectSpec(string Item, bool Line, float DefaultSize, float HoldSeconds);

/// <summary>
/// DefaultSize is NaN where an effect has none. Test it with float.IsNaN, since NaN never equals
/// anything, not even itself. Every line effect here has NaN.
/// </summary>
static class ForgeEffects
{
    /// <summary>Every forge effect prefab.</summary>
    internal static readonly IReadOnlyList<ForgeEffectSpec> All = new ForgeEffectSpec[]
    {
        new("forge_energy_beam", true, float.NaN, 0.12f),
        new("forge_lightning_arc", true, float.NaN, 0),
        new("forge_blast_tracer", true, float.NaN, 0),
        new("forge_plasma_discharge", true, float.NaN, 0),
        new("forge_plasma_orb", false, 0.3f, 0.25f),
        new("forge_plasma_explosion", false, 3, 0),
        new("forge_explosion", false, 2.2f, 0),
        new("forge_flame", false, 8, 0.12f),
        new("forge_flame_impact", false, float.NaN, 0),
        new("forge_sparks", false, float.NaN, 0),
        new("forge_black_hole", false, 8, 0.5f),
    };
}
