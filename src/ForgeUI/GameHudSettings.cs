using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ForgeUI;

/// <summary>
/// The player's own switches for the parts of the HUD mods draw in the game's place: whether each
/// part shows and at what scale (0.5 to 2), in EvtaNix.ForgeCore's settings, bound on first use.
/// </summary>
internal static class GameHudSettings
{
    private static readonly Dictionary<HudPart, (ConfigEntry<bool> Show, ConfigEntry<float> Scale)> Entries = new();

    internal static bool Show(HudPart part) => Of(part).Show.Value;

    internal static float Scale(HudPart part)
    {
        var scale = Of(part).Scale.Value;
        // A stored value out of range or not a number reads as the nearest allowed one, or 1.
        return float.IsFinite(scale) ? Math.Clamp(scale, 0.5f, 2f) : 1f;
    }

    private static (ConfigEntry<bool> Show, ConfigEntry<float> Scale) Of(HudPart part)
    {
        if (Entries.TryGetValue(part, out var entries)) return entries;
        var show = ForgeCore.Settings.Bind("EvtaNix.ForgeCore", "Hud", "Show" + part, true,
            "Shows the " + part + " part of the HUD that mods draw in place of the game's own.");
        var scale = ForgeCore.Settings.Bind("EvtaNix.ForgeCore", "Hud", "Scale" + part, 1f,
            "The size of the " + part + " part of the HUD that mods draw, 0.5 to 2.");
        return Entries[part] = (show, scale);
    }
}
