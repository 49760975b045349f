using System;
using System.Collections.Generic;

namespace ForgeUI;

/// <summary>A slider: its id, the text key of its title, and how to read and write its value.</summary>
public sealed record SettingsSlider(string Id, string TextKey, Func<float> Get, Action<float> Set);

/// <summary>
/// One entry on a mod's options page.
/// </summary>
public abstract record SettingsRow;

/// <summary>
/// A pick-from-a-list row. <paramref name="Get"/> reads the index of the current option;
/// <paramref name="Set"/> runs when another option is chosen.
/// </summary>
public sealed record SettingsChoice(
    UIText Title,
    IReadOnlyList<UIText> Options,
    Func<int> Get,
    Action<int> Set,
    Func<bool>? Enabled = null,
    Func<UIText>? Hint = null) : SettingsRow;

/// <summary>
/// An on/off row. <paramref name="Get"/>/<paramref name="Set"/> read and write the value.
/// </summary>
public sealed record SettingsToggle(
    UIText Title,
    Func<bool> Get,
    Action<bool> Set,
    Func<bool>? Enabled = null,
    Func<UIText>? Hint = null) : SettingsRow;
