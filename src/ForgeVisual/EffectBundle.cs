using System;
using ForgeCore;

namespace ForgeVisual;

/// <summary>
/// ForgeVisual's own effect pack, "Forge": its bundle is embedded in the assembly and opened on first need, when a
/// name in the pack is asked for or while the landing screen is up, and every prefab of
/// <see cref="ForgeEffects.All"/> is registered as an effect.
/// </summary>
internal static class EffectBundle
{
    /// <summary>The embedded bundle. It is art, kept out of Git; without it the pack is not registered.</summary>
    internal const string Resource = "ForgeVisual.Effects.forge-effects.bundle";

    private const string Prefix = VisualNames.Forge + ":";

    private static bool _loaded;

    /// <summary>Opens the pack when <paramref name="nameOrPack"/> is the pack or a name in it.</summary>
    internal static void Ensure(string? nameOrPack)
    {
        if (nameOrPack != null && (nameOrPack.Equals(VisualNames.Forge, StringComparison.OrdinalIgnoreCase)
            || nameOrPack.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)))
            Load();
    }

    /// <summary>Opens the pack and registers its effects; later calls do nothing, whether or not it opened.</summary>
    internal static void Load()
    {
        if (_loaded) return;
        _loaded = true;
        // A build without the bundle embeds no bytes, which the registration refuses with its reason.
        var bundle = Bundles.RegisterBuiltIn(Resource, Assets.Embedded(Resource));
        if (bundle == null) return;
        foreach (var effect in ForgeEffects.All)
            Fx.Register(bundle, effect.Item, effect.Item, new FxOptions
            {
                Line = effect.Line,
                DefaultSize = effect.DefaultSize,
                HoldSeconds = effect.HoldSeconds,
            });
    }
}
