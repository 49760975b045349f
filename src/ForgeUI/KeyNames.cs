using System;

namespace ForgeUI;

// How a key's name is shown to a player.
internal static class KeyNames {
  /// <summary>
  /// The readable form of a key name: "UpArrow" as "↑", "Return" as "Enter",
  /// punctuation keys as their character.
  /// </summary>
  internal static string Readable(string key) {
    // Matches exact case only. Names not listed, such as "RightShift", go through Words and become
    // "Right Shift".
    switch (key) {
      case "UpArrow":        return "↑";
      case "DownArrow":      return "↓";
      case "LeftArrow":      return "←";
      case "RightArrow":     return "→";
      case "Return":         return "Enter";
      case "Escape":         return "Esc";
      case "LeftControl":    return "Left Ctrl";
      case "RightControl":   return "Right Ctrl";
      case "LeftBracket":    return "[";
      case "RightBracket":   return "]";
      case "Comma":          return ",";
      case "Period":         return ".";
      case "Slash":          return "/";
      case "Backslash":      return "\\";
      case "Semicolon":      return ";";
      case "Quote":          return "'";
      case "BackQuote":      return "`";
      case "Minus":          return "-";
      case "Equals":         return "=";
      default:
        // AlphaN is the number row: shown as its digit alone.
        if (key.Length == 6 && key.StartsWith("Alpha", StringComparison.Ordinal) && char.IsDigit(key[5])) {
          return key.Substring(5);
        }
        return Words(key);
    }
  }

  /// <summary>
  /// "NumpadMultiply" as "Numpad Multiply" -- a space goes in before a capital
  /// or a digit that follows a lowercase letter.
  /// </summary>
  internal static string Words(string name) {
    // The four extra characters are only a starting capacity; the builder grows if more spaces are
    // needed.
    System.Text.StringBuilder spaced = new System.Text.StringBuilder(name.Length + 4);
    for (int i = 0; i < name.Length; i++) {
      char c = name[i];
      // A space goes in only after a lowercase letter, so runs of capitals and digits stay
      // together: "F12" stays as it is, and "Keypad0" becomes "Keypad 0".
      if (i > 0 && char.IsLower(name[i - 1])) {
        if (char.IsUpper(c) || char.IsDigit(c)) {
          spaced.Append(' ');
        }
      }
      spaced.Append(c);
    }
    return spaced.ToString();
  }
}
