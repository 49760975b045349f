using GTFO.API;
using UnityEngine;

namespace ForgeUI;

// A point in the world and the HUD text to show at it.
public struct Waypoint
{
	/// <summary>
	/// As a struct, a waypoint is copied on assignment, so changing a field of a copy leaves the
	/// stored one unchanged.
	/// </summary>
	public Vector3 Position;

	/// <summary>A transform to track instead of a fixed Position, so a waypoint attached
	/// to a moving object follows it. Null leaves the marker on Position.</summary>
	public Transform Follow;

	public UIText Label;
	public CompassPointKind Kind;

	// Optional per-waypoint look. Icon swaps the marker's sprite, and Colour overrides
	// its tint.
	public Sprite Icon;
	/// <summary>
	/// Null keeps the default tint.
	/// </summary>
	public Color? Colour;

	/// <summary>Height of the marker above its position. Zero stands the marker on the
	/// point itself.</summary>
	public float Lift;

	/// <summary>Draws the label beside the marker as a row rather than stacked above and
	/// below it.</summary>
	public bool Row;

	/// <summary>The plate behind the waypoint's label. Null keeps the default, and zero
	/// draws none.</summary>
	public float? Bar;

	/// <summary>Whether an edge arrow is shown once the waypoint leaves the screen; null
	/// keeps the default.</summary>
	public bool? EdgeArrow;

	/// <summary>Whether the label shows a compass bearing; null keeps the default.</summary>
	public bool? Bearing;

	/// <summary>
	/// Every optional field starts null, zero or false, so only the fields a caller sets differ
	/// from the defaults.
	/// </summary>
	public Waypoint(Vector3 position, UIText label, CompassPointKind kind = CompassPointKind.Here)
	{
		Position = position;
		Follow = null;
		Label = label;
		Kind = kind;
		Icon = null;
		Colour = null;
		Lift = 0;
		Row = false;
		Bar = null;
		EdgeArrow = null;
		Bearing = null;
	}
}
