using System;

namespace ForgeUI;

/// <summary>
/// A key, and the keys that must already be down for it to count: the thing a
/// save file means when it says a hotkey is <c>Ctrl+T</c>.
///
/// The key is a UnityEngine.KeyCode member name, kept as text so this file
/// needs nothing of Unity and can be tested.
/// </summary>
public readonly struct KeyChord : IEquatable<KeyChord> {
  private readonly string _key;

  public KeyChord(string key, KeyMods mods = KeyMods.None) {
    _key  = key ?? "";
    // A key that is itself a modifier drops that modifier bit, so "Shift+LeftShift" is stored as
    // plain LeftShift. The no-key chord never has modifiers.
    Mods  = _key.Length == 0 ? KeyMods.None : mods & ~KeyChords.ModOf(_key);
  }

  /// <summary>
  /// The key itself: a <c>UnityEngine.KeyCode</c> member name, like "T" or
  /// "Alpha1" or "UpArrow", and "" for none.
  ///
  /// Always non-null.
  /// </summary>
  public string Key {
    // default(KeyChord), which None returns, leaves _key null. The ?? keeps Key non-null anyway.
    get { return _key ?? ""; }
  }

  /// <summary>The modifiers that must be held.</summary>
  public KeyMods Mods {
    get;
  }

  /// <summary>The chord that means no key at all.</summary>
  public static KeyChord None {
    get { return new KeyChord(); }
  }

  /// <summary>Whether this is the no-key chord.</summary>
  public bool IsNone {
    get { return Key.Length == 0; }
  }

  /// <summary>
  /// Ctrl, Shift, Alt, then the key. None is "None".
  /// </summary>
  public override string ToString() {
    if (IsNone) {
      return NoneText;
    }
    System.Text.StringBuilder text = new System.Text.StringBuilder();
    if ((Mods & KeyMods.Ctrl) != 0) {
      text.Append("Ctrl+");
    }
    if ((Mods & KeyMods.Shift) != 0) {
      text.Append("Shift+");
    }
    if ((Mods & KeyMods.Alt) != 0) {
      text.Append("Alt+");
    }
    return text.Append(Key).ToString();
  }

  private const string NoneText = "None";

  /// <summary>
  /// Reads a saved chord back. Empty text or "None" in any case is the no-key
  /// chord; <paramref name="known"/> resolves the key with whatever matching
  /// the caller wants. The modifiers are accepted in any case.
  /// </summary>
  public static bool TryParse(string text, Func<string, string> known, out KeyChord chord, out string problem) {
    chord   = None;
    problem = null;
    string trimmed = (text ?? "").Trim();
    if (trimmed.Length == 0 || trimmed.Equals(NoneText, StringComparison.OrdinalIgnoreCase)) {
      return true;
    }
    string[] parts = trimmed.Split('+');
    KeyMods mods = KeyMods.None;
    // Every part but the last must be a modifier. "Ctrl+" splits into "Ctrl" and "" and fails
    // below, and a key written as "+" cannot be read back.
    for (int i = 0; i < parts.Length - 1; i++) {
      KeyMods mod = KeyChords.ParseMod(parts[i].Trim());
      if (mod == KeyMods.None) {
        problem = "'" + parts[i].Trim() + "' is not Ctrl, Shift or Alt";
        return false;
      }
      if ((mods & mod) != 0) {
        problem = "'" + parts[i].Trim() + "' is given twice";
        return false;
      }
      mods |= mod;
    }
    string keyText = parts[parts.Length - 1].Trim();
    if (keyText.Length == 0) {
      problem = "no key after '+'";
      return false;
    }
    // known returns null for an unknown key and must not itself be null.
    string keyName = known.Invoke(keyText);
    if (keyName == null) {
      problem = "'" + keyText + "' is not a key";
      return false;
    }
    // The constructor may drop a modifier that equals the key, as above.
    chord = new KeyChord(keyName, mods);
    return true;
  }

  public bool Equals(KeyChord other) {
    // Keys compare ignoring case, so "t" and "T" are the same chord.
    return Mods == other.Mods && string.Equals(Key, other.Key, StringComparison.OrdinalIgnoreCase);
  }

  public override bool Equals(object obj) {
    return obj is KeyChord other && Equals(other);
  }

  public override int GetHashCode() {
    // Uses the same ignore-case comparer as Equals, so equal chords always hash equal.
    return StringComparer.OrdinalIgnoreCase.GetHashCode(Key) * 8 + (int)Mods;
  }

  public static bool operator ==(KeyChord a, KeyChord b) {
    return a.Equals(b);
  }

  public static bool operator !=(KeyChord a, KeyChord b) {
    return !a.Equals(b);
  }
}
