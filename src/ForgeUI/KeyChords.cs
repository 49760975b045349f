using System;

namespace ForgeUI;

/// <summary>
/// Which keys are only ever modifiers, with no references to the game so the
/// rule can be tested where it lives.
/// </summary>
internal static class KeyChords {
  /// <summary>
  /// The modifier a key is, or none for a key that is not a modifier.
  /// </summary>
  internal static KeyMods ModOf(string key) {
    switch (key) {
      case "LeftControl": case "RightControl": return KeyMods.Ctrl;
      case "LeftShift":   case "RightShift":   return KeyMods.Shift;
      // AltGr counts as Alt.
      case "LeftAlt":     case "RightAlt":     case "AltGr": return KeyMods.Alt;
      default:                                 return KeyMods.None;
    }
  }

  /// <summary>
  /// Reads the modifier words of a saved chord in any case. "Control" is accepted beside "Ctrl",
  /// though ToString only writes "Ctrl". Anything else gives None, which TryParse reports as not a
  /// modifier.
  /// </summary>
  internal static KeyMods ParseMod(string text) {
    if (text.Equals("Ctrl", StringComparison.OrdinalIgnoreCase)
        || text.Equals("Control", StringComparison.OrdinalIgnoreCase)) {
      return KeyMods.Ctrl;
    }
    if (text.Equals("Shift", StringComparison.OrdinalIgnoreCase)) {
      return KeyMods.Shift;
    }
    if (text.Equals("Alt", StringComparison.OrdinalIgnoreCase)) {
      return KeyMods.Alt;
    }
    return KeyMods.None;
  }
}
