using System;
using System.Collections.Generic;
using UnityEngine;

namespace ForgeUI;

// What a picker card carries: a name with a small type line, an accent tint, a number, and
// the item's icon and colour.
public sealed class PickerCard
{
	public string Title = "";
	public string Subtitle = "";
	public Color? Accent;
	public int Equipped;
	// The item's icon, or null.
	public Sprite Icon;
	// The item's own colour, drawn as a strip with the icon.
	public Color? Swatch;
}

// What the details box shows as a panel: a page of colour schemes with their controls, then a page of controls.
public sealed class PickerPanel
{
	// The scheme controls and the controls are one sequence of focus stops, the scheme controls first.
	internal int SchemeControlCount => Schemes.Count > 0 ? SchemeControls.Count : 0;
	internal int ControlCount => SchemeControlCount + Controls.Count;
	/// <summary>
	/// Scheme controls come first, then Controls. With 2 scheme controls, i = 3 gives Controls[1].
	/// With no schemes, the scheme controls are neither drawn nor focus stops.
	/// </summary>
	internal UIControl Control(int i) => i < SchemeControlCount ? SchemeControls[i] : Controls[i - SchemeControlCount];

	// Colour schemes, shown as tiles a page at a time (empty = none), and the controls drawn under them.
	public string SchemesTitle = "";
	public IReadOnlyList<PickerScheme> Schemes = Array.Empty<PickerScheme>();
	public IReadOnlyList<UIControl> SchemeControls = Array.Empty<UIControl>();
	public string ControlsTitle = "";
	// The controls' rows, a page at a time under their own heading; RowScale sizes the rows.
	public IReadOnlyList<UIControl> Controls = Array.Empty<UIControl>();
	public float RowScale = 1f;
}

// One colour scheme: its name, whether it is chosen, and its colours (up to eight are drawn).
public sealed class PickerScheme
{
	public string Name = "";
	public bool Chosen;
	public IReadOnlyList<Color> Colours = Array.Empty<Color>();
}

// What the details box shows for the card in view: its title and type, its tint, icon and colour, and the
// body text under them.
public sealed class PickerInfo
{
	public string Title = "";
	public string Subtitle = "";
	// The tint of the type line, and the glow behind an item without a colour.
	public Color? Accent;
	public Sprite Icon;
	public Color? Swatch;
	public string Body = "";
	// (optional) Small symbols shown in a row under the title.
	public IReadOnlyList<Sprite> Badges = Array.Empty<Sprite>();
	public IReadOnlyList<PickerStat> Stats = Array.Empty<PickerStat>();
	// (optional) Gauges shown side by side at the bottom of the box.
	public IReadOnlyList<PickerReadout> Readouts = Array.Empty<PickerReadout>();
}

// One stat bar in the details: a label and its 0..Max value, Max between 1 and 10.
public readonly struct PickerStat
{
	public PickerStat(string label, int value, int max = 5)
	{
		Label = label ?? "";
		// Max is clamped first so Value clamps against the final range: (label, 12, 20) gives Max
		// 10 and Value 10.
		Max = Math.Clamp(max, 1, 10);
		Value = Math.Clamp(value, 0, Max);
	}

	public string Label { get; }
	public int Value { get; }
	public int Max { get; }
}

// One gauge in the details: a label over a value with its unit and a filled share of its track,
// or an endless one.
public readonly struct PickerReadout
{
	public PickerReadout(string label, string value, string unit = "", float fill = 0f)
	{
		Label = label ?? "";
		Value = value ?? "";
		Unit = unit ?? "";
		// Clamped to 0..1 because the fill is drawn as that share of the track's width.
		Fill = Math.Clamp(fill, 0f, 1f);
		Endless = false;
	}

	/// <summary>
	/// A full fill, so the endless gauge's track is drawn full.
	/// </summary>
	private PickerReadout(string label) { Label = label ?? ""; Value = Unit = ""; Fill = 1f; Endless = true; }

	public static PickerReadout Unlimited(string label) => new(label);

	public string Label { get; }
	public string Value { get; }
	public string Unit { get; }
	public float Fill { get; }
	public bool Endless { get; }
}
