using System;
using System.Collections.Generic;

namespace ForgeUI;

/// <summary>
/// What an icon folder on disk is made of, with no knowledge of the game or of
/// files, so it can be tested.
///
/// A mod keeps one folder of pictures in up to two resolutions:
/// <code>
/// Icons/
/// ├── dropserver.png         ← the name the mod code uses
/// └── dropserver@2x.png      ← twice the pixels, for a tall screen
/// </code>
/// </summary>
internal static class IconFolder {
  /// <summary>
  /// Screens taller than this many lines take the double pictures.
  /// </summary>
  public const int LargeScreenLines = 1440;

  private const string Double = "@2x";

  /// <summary>Whether a screen this tall takes the double pictures.</summary>
  public static bool UseDouble(int screenHeight) {
    // The comparison is strict, so a screen of exactly 1440 lines takes the single pictures.
    return screenHeight > LargeScreenLines;
  }

  /// <summary>
  /// The icon names a pack's ask becomes: each exact name once, then for each
  /// pattern ending in '*' every name in the folder starting with it, sorted.
  /// </summary>
  public static List<string> Names(IReadOnlyCollection<string> files, IReadOnlyList<string> asked) {
    // There are two passes over the ask: exact names first, in the order asked, then the patterns.
    // They share one seen set, so no name is listed twice.
    List<string> names = new List<string>();
    HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
    foreach (string ask in asked) {
      if (ask.EndsWith("*", StringComparison.Ordinal)) {
        continue;
      }
      if (seen.Add(ask)) {
        names.Add(ask);
      }
    }
    foreach (string ask in asked) {
      if (!ask.EndsWith("*", StringComparison.Ordinal)) {
        continue;
      }
      // A lone "*" leaves an empty prefix, which matches every file.
      string prefix = ask.Substring(0, ask.Length - 1);
      List<string> matched = new List<string>();
      foreach (string file in files) {
        string name = BaseName(file);
        if (name.StartsWith(prefix, StringComparison.Ordinal) && seen.Add(name)) {
          matched.Add(name);
        }
      }
      // Sorting happens per pattern, and a later pattern never re-adds a name an earlier one took.
      matched.Sort(StringComparer.Ordinal);
      names.AddRange(matched);
    }
    return names;
  }

  /// <summary>
  /// The file to load for <paramref name="name"/>: its double picture when the
  /// screen wants one and there is one, otherwise whatever there is. Null when
  /// the folder does not have the icon at all.
  ///
  /// Matches the name in its exact case only.
  /// </summary>
  public static string Pick(IReadOnlyCollection<string> files, string name, bool wantDouble) {
    string small = null;
    string big = null;
    foreach (string file in files) {
      if (!file.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) {
        continue;
      }
      // 4 is the length of ".png". The extension is matched in any case, but the name must match
      // exactly.
      string plain = file.Substring(0, file.Length - 4);
      if (string.Equals(plain, name, StringComparison.Ordinal)) {
        small = file;
      }
      else if (string.Equals(plain, name + Double, StringComparison.Ordinal)) {
        big = file;
      }
    }
    // Each wish falls back to the other size, e.g. wantDouble with only "a.png" present gives
    // "a.png".
    return wantDouble ? (big ?? small) : (small ?? big);
  }

  private static string BaseName(string file) {
    string stem = file.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
      ? file.Substring(0, file.Length - 4)
      : file;
    return stem.EndsWith(Double, StringComparison.Ordinal)
      ? stem.Substring(0, stem.Length - Double.Length)
      : stem;
  }
}
