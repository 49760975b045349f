namespace ForgeUI;

using System;
using System.Collections.Generic;
using ForgeCore;
using UnityEngine;

/// <summary>
/// What a power-on screen is made from, with its defaults: no panels or seams, a pale blue tint,
/// red, green and blue channels, and priority 50.
/// </summary>
public sealed class PowerOnSpec
{
    /// <summary>What shows, and when.</summary>
    public PowerOnTimeline Timeline { get; init; }

    /// <summary>A shader of the caller's own; the built-in one when null.</summary>
    public Shader? Shader { get; init; }

    /// <summary>Each panel: {width, height, widening, radius}, in quad units.</summary>
    public IReadOnlyList<float[]> Panels { get; init; } = Array.Empty<float[]>();

    /// <summary>Each seam: {widening}.</summary>
    public IReadOnlyList<float[]> Seams { get; init; } = Array.Empty<float[]>();

    public Color Tint { get; init; } = new(0.8f, 0.94f, 1f, 1f);
    public Color ChannelLeft { get; init; } = new(1f, 0f, 0f, 1f);
    public Color ChannelMiddle { get; init; } = new(0f, 1f, 0f, 1f);
    public Color ChannelRight { get; init; } = new(0f, 0f, 1f, 1f);

    /// <summary>The layer, in <c>ForgeCore.ScreenChannels</c> terms.</summary>
    public int Priority { get; init; } = 50;
}

/// <summary>
/// A screen that plays a piece of UI (a logo, a dialog) onto the screen as if it were powering
/// itself on: rectangular panels of the picture appear one at a time, each shifted sideways as it
/// lands, with a seam marking the fresh edge, until the whole picture has arrived, sharp
/// and unshifted. Powering it down plays the same sequence in reverse.
/// <para>Each owning UI mod creates its own. Play the power-on end first, then let the player answer
/// whatever it revealed; power down once the answer is clear again.</para>
/// </summary>
public sealed class ScreenPowerOn
{
    /// <summary>
    /// Also the key passed to the shader loader.
    /// </summary>
    private const string BuiltIn = "ForgeUI.PowerOn";

    /// <summary>
    /// The spec, with its defaults. <c>Priority 50</c>: the transition is a screen takeover.
    /// </summary>
    private readonly PowerOnSpec _spec;

    /// <summary>The panel pool's mesh, material and runtime state, made on first need: see
    /// <see cref="ScreenPanels.Warm"/> for what warming it at the level's land buys.</summary>
    private ScreenPanels? _panels;

    /// <summary>Whether the pool has been made, tried or failed: the first need decides for good.</summary>
    private bool _made;

    /// <summary>Whether the piece is up under this screen.</summary>
    private bool _visible;

    internal ScreenPowerOn(string id, PowerOnSpec spec)
    {
        Id = id;
        _spec = spec;
    }

    /// <summary>Identity: the owning mod's id plus a name of its choosing.</summary>
    public string Id { get; }

    /// <summary>The layer, in <c>ForgeCore.ScreenChannels</c> terms.</summary>
    public int Priority => _spec.Priority;

    /// <summary>What shows, and when.</summary>
    public PowerOnTimeline Timeline => _spec.Timeline;

    /// <summary>
    /// Builds the panel pool ahead of time, so the first play of this screen pops nothing: the
    /// panels' mesh and material are otherwise first made when <see cref="PowerOn"/> runs.
    /// </summary>
    public bool Warm() => Panels()?.Warm() ?? false;

    /// <summary>
    /// Shows the whole piece at this alpha, no panel shifted and its seams at nothing. An alpha of
    /// zero or less takes it down. A screen animates through here or through
    /// <see cref="PowerOn"/>/<see cref="PowerDown"/> from one place, never both.
    /// </summary>
    public void Fade(float alpha)
    {
        // A zero or negative alpha takes the piece down before the pool is even made.
        if (alpha <= 0f)
        {
            Hide();
            return;
        }

        ScreenPanels? panels = Panels();
        // A failed pool draws nothing and leaves the piece marked as down.
        if (panels is null)
        {
            return;
        }

        // Marked up before drawing, so a later Hide knows there is something to take down.
        _visible = true;
        for (int i = 0; i < panels.PanelCount; i++)
        {
            panels.Panel(i, false, default, 0f);
        }

        panels.Seams(0f);
        panels.Fade(alpha);
    }

    /// <summary>
    /// Plays one frame of power-on, <paramref name="s"/> seconds in. Returns true once the whole
    /// picture is there, sharp and still, and the piece has been taken down again: from then on
    /// nothing is drawn over the screen at all.
    /// </summary>
    public bool PowerOn(float s)
    {
        PowerOnTimeline tl = _spec.Timeline;
        // Tested before the pool, so a failed pool still returns true once the timeline is
        // assembled and callers stop calling.
        if (tl.IsAssembled(s))
        {
            Hide();
            return true;
        }

        ScreenPanels? panels = Panels();
        if (panels is null)
        {
            return false;
        }

        _visible = true;

        // The whole-piece fade is zeroed while the panels animate one by one.
        panels.Fade(0f);
        for (int i = 0; i < panels.PanelCount; i++)
        {
            // A plain panel shows unshifted, with no effect on it.
            if (tl.Plain(i, s))
            {
                panels.Panel(i, false, default, 0f);
                continue;
            }

            float black = tl.Black(i, s) ? 1f : 0f;
            // The state is (shift, black 0 or 1, alpha 1, the panel's seed).
            panels.Panel(i, true, new Vector4(tl.Shift(i, s), black, 1f, tl.Seed(i)), black);
        }

        panels.Seams(tl.SeamAlpha(s));
        return false;
    }

    /// <summary>
    /// Plays one frame of power-down, <paramref name="d"/> seconds in: the forward sequence run
    /// backwards. Past the timeline's down length the piece comes down entirely, leaving nothing
    /// at all.
    /// </summary>
    public void PowerDown(float d)
    {
        PowerOnTimeline tl = _spec.Timeline;
        // Like power-on, the end test comes before the pool, so the piece always comes down past
        // the down length.
        if (d >= tl.DownSeconds)
        {
            Hide();
            return;
        }

        ScreenPanels? panels = Panels();
        if (panels is null)
        {
            return;
        }

        _visible = true;

        panels.Fade(0f);
        float alpha = tl.DownAlpha(d);
        for (int i = 0; i < panels.PanelCount; i++)
        {
            float shift = tl.DownShift(i, d);
            // A panel with no shift left is drawn plain.
            if (shift <= 0f)
            {
                panels.Panel(i, false, default, 0f);
                continue;
            }

            float black = tl.DownBlack(i, d);
            // The black is scaled by the fading alpha, so at alpha 0.5 a fully black panel sits at
            // 0.5.
            panels.Panel(i, true, new Vector4(shift, black, alpha, tl.Seed(i)), black * alpha);
        }

        // At exactly zero seconds in, the seams stay off.
        panels.Seams(d > 0f ? alpha : 0f);
    }

    /// <summary>
    /// Takes the piece down: nothing, not even black. For stopping halfway, or cleanup when the
    /// animation is interrupted.
    /// </summary>
    public void Hide()
    {
        // Hide never creates the pool, and it does nothing when the piece is already down.
        if (!_visible)
        {
            return;
        }

        _visible = false;
        _panels?.Hide();
    }

    /// <summary>The panel pool, made on first need.</summary>
    private ScreenPanels? Panels()
    {
        if (_made)
        {
            return _panels;
        }

        // Set before building, so a throw in the constructor leaves the pool null for good instead
        // of retrying every frame.
        _made = true;

        // The spec's own shader, or the built-in one.
        Shader shader = _spec.Shader ?? UIKit.LoadShader(BuiltIn, PowerOnShaderBytes.Read, PowerOnShaderBytes.AssetName);
        _panels = new ScreenPanels(
            Id,
            new ScreenPanelsSpec
            {
                Panels = _spec.Panels,
                Seams = _spec.Seams,
                Shader = shader,
                Colours = [("_Tint", _spec.Tint), ("_ChannelLeft", _spec.ChannelLeft), ("_ChannelMiddle", _spec.ChannelMiddle), ("_ChannelRight", _spec.ChannelRight)],
            },
            _spec.Priority);
        return _panels;
    }
}

/// <summary>
/// The power-on shader's one body. The hash pins the source it was built from.
/// </summary>
internal static class PowerOnShaderBytes
{
    internal const string SourceSha256 = "bd8aa6671f69b97fd1acf1f6a894c01909af8bcfa31ed18a552b4ac05a5b46c4";
    internal const string AssetName = "Assets/ForgeUIPowerOn.shader";

    internal static byte[] Read() =>
        Assets.Embedded("ForgeCore.Shaders.forgeui-power-on.shaderbundle");
}
