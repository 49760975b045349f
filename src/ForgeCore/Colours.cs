using UnityEngine;

namespace ForgeCore;

/// <summary>
/// A `uint` colour reads more naturally as a hex literal (0xFF8800) than as a
/// bit-shifting expression (0xFF << 16 | 0x88 << 8).
/// </summary>
public static class Colours
{
	/// <summary>
	/// Reads 6-digit RGB; the top byte is ignored and alpha comes out fully opaque.
	/// 0xFFRRGGBB also works -- it masks down to the same six digits -- so a caller
	/// pasting an ARGB literal gets the right colour.
	/// </summary>
	public static Color FromRgb(uint rgb)
	{
		// Each channel is masked to a byte and scaled into 0..1, so 0xFF8800 gives 1, about 0.533,
		// and 0.
		return new Color((rgb >> 16 & 0xFF) / 255f, (rgb >> 8 & 0xFF) / 255f, (rgb & 0xFF) / 255f, 1f);
	}
}
