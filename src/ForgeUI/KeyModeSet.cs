using System;

namespace ForgeUI;

/// <summary>
/// The set of modes a hotkey may fire in, with no reference to the game so it
/// can be tested.
/// </summary>
internal static class KeyModeSet {
  /// <summary>
  /// The bit for a mode in a <see cref="KeyModes"/> set.
  /// </summary>
  internal static KeyModes Of(KeyMode mode) {
    // Each mode gets one bit, e.g. mode value 2 becomes 4. This holds only while mode values stay
    // below 32.
    return (KeyModes)(1 << (int)mode);
  }

  /// <summary>Whether <paramref name="set"/> lets the hotkey take that step.</summary>
  internal static bool Allows(KeyModes set, KeyMode mode) {
    return (set & Of(mode)) != 0;
  }

  /// <summary>
  /// Whether <paramref name="mode"/> is Tap or Hold.
  /// </summary>
  internal static bool Defers(KeyMode mode) {
    return mode == KeyMode.Tap || mode == KeyMode.Hold;
  }

  /// <summary>
  /// Whether <paramref name="mode"/> is one of the deferred modes or Double.
  /// </summary>
  internal static bool HandsBack(KeyMode mode) {
    return Defers(mode) || mode == KeyMode.Double;
  }

  internal static bool TryParse(string text, out KeyMode mode) {
    // Enum.TryParse accepts numeric text such as "9" even when no mode has that value, and
    // IsDefined rejects it. Text must not be null.
    return Enum.TryParse(text.Trim(), true, out mode) && Enum.IsDefined(typeof(KeyMode), mode);
  }
}
