/*
 * Sets up the shared logger and the player settings, copies the culling settings into FxCulling
 * and keeps them in step, then starts the scene, first-person fit and shader warm-up. The logger
 * is assigned first, before any later step runs. Each culling value is copied once at load, and a
 * SettingChanged handler copies it again whenever it changes.
 */
using System.Diagnostics.CodeAnalysis;
using System;
using BepInEx.Configuration;
using ForgeCore;

namespace ForgeVisual;

[SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Constant id.")]
internal static class Plugin
{
    /// <summary>
    /// Names both the log source and the owner of every bound setting.
    /// </summary>
    internal const string Id = "EvtaNix.ForgeCore";

    internal static ModLog Logger { get; private set; } = null!;
    /// <summary>
    /// Defaults to doing nothing until a handler is set.
    /// </summary>
    internal static Action<string> Notice { get; set; } = static _ => { };

    internal static ConfigEntry<bool> FlashLights { get; private set; } = null!;
    internal static ConfigEntry<float> ShakeStrength { get; private set; } = null!;
    internal static ConfigEntry<bool> Outlines { get; private set; } = null!;

    internal static void Load()
    {
        Logger = Log.For(Id);
        FlashLights = Settings.Bind(Id, "Effects", "FlashLights", true,
            "Short point lights at blasts, hits and muzzles drawn through ForgeVisual, for every mod together. Lights held on burning or glowing things stay.");
        ShakeStrength = Settings.Bind(Id, "Camera", "ShakeStrength", 1.0f,
            "How strongly blasts, landings and hits drawn through ForgeVisual shake your view, from 0 (off) to 1 (full), for every mod together.");
        Outlines = Settings.Bind(Id, "Outlines", "Enabled", true,
            "Draws the outlines mods put round enemies and objects (Forge Frames' cockpit and others), including those seen through walls. Turn off to hide them in every mod.");
        var culling = Settings.Bind(Id, "Culling", "Enabled", true,
            "Pauses and hides effects that are far from you or outside your view, and brings them back when you look their way. Large effects (blasts, air strikes) are drawn from any distance. Turn off to draw every effect always.");
        var distance = Settings.Bind(Id, "Culling", "Distance", 70f,
            "Metres beyond which an effect is paused and hidden (measured to its edge), 10 to 1000. A slot that names its own distance keeps it.");
        FxCulling.Enabled = culling.Value;
        // A non-finite distance falls back to 70, and the result is clamped to 10..1000, so 5
        // becomes 10 and 2000 becomes 1000.
        FxCulling.Distance = Math.Clamp(float.IsFinite(distance.Value) ? distance.Value : 70f, 10f, 1000f);
        culling.SettingChanged += (_, _) => FxCulling.Enabled = culling.Value;
        // Repeats the load-time clamp so that changes made while playing follow the same rule.
        distance.SettingChanged += (_, _) => FxCulling.Distance = Math.Clamp(float.IsFinite(distance.Value) ? distance.Value : 70f, 10f, 1000f);
        Scene.Subscribe();
        FirstPersonWear.SubscribeFit();
        ShaderWarm.Queue();
    }
}
