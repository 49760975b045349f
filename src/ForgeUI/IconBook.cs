using System;
using System.Collections.Generic;
using ForgeCore;

namespace ForgeUI;

/// <summary>
/// The book of registered icon pictures.
///
/// Icons live in packs, and each pack belongs to the one mod that claimed it
/// (<see cref="ClaimPack"/>). A name belongs to its pack, so only the pack's
/// owner can register icons in it. The game's own pictures are found under
/// pack "Game".
///
/// The book has no dependency on the game or on Unity textures -- the picture
/// type is a parameter -- so it can be tested anywhere.
///
/// Every reason a registration or lookup fails is reported once.
/// </summary>
internal sealed class IconBook<T> where T : class {
  private readonly Func<string, T> _load;
  private readonly Func<string, T> _game;
  private readonly Action<string> _report;
  /// <summary>
  /// Maps pack to owning mod. The comparison is ordinal, so "Icons" and "icons" are different packs
  /// with possibly different owners.
  /// </summary>
  private readonly Dictionary<string, string> _owners = new Dictionary<string, string>(StringComparer.Ordinal);
  /// <summary>
  /// Keyed by the full pack:item name. Entries are only ever added, never replaced.
  /// </summary>
  private readonly Dictionary<string, T> _icons = new Dictionary<string, T>(StringComparer.Ordinal);
  private readonly List<IconEntry> _entries = new List<IconEntry>();
  /// <summary>
  /// Holds every message already passed to the report callback, so a lookup that fails every frame
  /// is logged once, not once per call.
  /// </summary>
  private readonly HashSet<string> _reported = new HashSet<string>(StringComparer.Ordinal);

  /// <param name="load">The owner's picture at a path, or null when it can
  /// not be loaded</param>
  /// <param name="game">A picture the game already has, by its short name, or
  /// null when it has none</param>
  /// <param name="report">Called once for every reason an icon could not be
  /// registered or found</param>
  public IconBook(Func<string, T> load, Func<string, T> game, Action<string> report) {
    _load  = load;
    _game  = game;
    _report = report;
  }

  /// <summary>What was accepted, in the order it was accepted.</summary>
  public IReadOnlyList<IconEntry> Entries {
    get { return _entries; }
  }

  /// <summary>
  /// Lets <paramref name="owner"/> put icons under pack <paramref name="pack"/>.
  ///
  /// False when the pack name is not usable, or when another mod already owns
  /// it: two mods that happen to use the same name do not share it silently.
  /// </summary>
  public bool ClaimPack(string pack, string owner) {
    string notUsable = IconNames.CheckPack(pack);
    if (notUsable != null) {
      return Fail("Icon pack not claimed by " + owner + ": " + notUsable + ".");
    }
    string current;
    if (_owners.TryGetValue(pack, out current)) {
      // Claiming again with the same owner succeeds, so a mod may call ClaimPack more than once
      // without error.
      return current == owner
        ? true
        : Fail("Icon pack '" + pack + "' is already owned by " + current + "; " + owner + " cannot use it.");
    }
    _owners.Add(pack, owner);
    return true;
  }

  /// <summary>
  /// Puts <paramref name="owner"/>'s picture at <paramref name="path"/> in the
  /// pack <paramref name="pack"/> under <paramref name="item"/>'s name, where
  /// <c>pack:item</c> then finds it.
  ///
  /// False -- first come, first served, and the reason is logged once -- when
  /// the item name is not usable, when <paramref name="owner"/> does not own
  /// the pack, when the name is already registered, or when the picture can
  /// not be loaded: a bad icon is skipped on its own, the rest still load.
  /// </summary>
  public bool Register(string owner, string pack, string item, string path) {
    string itemError = PackNames.CheckItem(item, "icon");
    if (itemError != null) {
      return Fail("Icon not registered in '" + pack + "': " + itemError + ".");
    }
    string name = IconNames.Join(pack, item);
    string current;
    // An unclaimed pack fails here the same way as a pack owned by another mod.
    if (!_owners.TryGetValue(pack, out current) || current != owner) {
      return Fail("Icon '" + name + "' not registered: " + owner + " does not own pack '" + pack + "'.");
    }
    // Checked before loading, so a duplicate name never costs a picture load.
    if (_icons.ContainsKey(name)) {
      return Fail("Icon '" + name + "' is already registered.");
    }
    T loaded = _load(path);
    if (loaded == null) {
      return Fail("Icon '" + name + "' not registered: " + path + " could not be loaded.");
    }
    _icons.Add(name, loaded);
    _entries.Add(new IconEntry(name, pack, owner, path));
    return true;
  }

  /// <summary>
  /// The picture by its full <c>pack:icon</c> name, or null when there is
  /// none: the pack is not loaded, or it has no such icon, or the game has no
  /// loaded picture of that name.
  /// </summary>
  public T Find(string name) {
    string pack, item, problem;
    if (!PackNames.TrySplit(name, "icon", out pack, out item, out problem)) {
      Fail("Icon not found: " + problem + ".");
      return null;
    }
    // Names under "Game" are answered only by the catalog and the game's own pictures. _icons is
    // never consulted for them.
    if (string.Equals(pack, "Game", StringComparison.Ordinal)) {
      if (!GameIcons.Has(item)) {
        Fail("Icon '" + name + "' is not in the game icon catalog.");
        return null;
      }
      T g = _game(item);
      // A null from the game is reported, and is still the result returned.
      if (g == null) {
        Fail("Icon '" + name + "': the game has no loaded picture of that name.");
      }
      return g;
    }
    T found;
    if (_icons.TryGetValue(name, out found)) {
      return found;
    }
    // The message tells "pack claimed but icon missing" apart from "pack never claimed".
    Fail(_owners.ContainsKey(pack)
      ? "Icon '" + name + "' is not registered: pack '" + pack + "' has no such icon."
      : "Icon '" + name + "' is not registered: no pack '" + pack + "' is loaded "
        + "(is the mod that owns it installed?).");
    return null;
  }

  private bool Fail(string message) {
    // HashSet.Add is false for a message already seen, so repeats stay silent.
    if (_reported.Add(message)) {
      _report(message);
    }
    return false;
  }
}
