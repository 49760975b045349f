using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace ForgeUI;

/// <summary>
/// The mods' key actions: registered into the book, bound to their saved keys (EvtaNix.ForgeCore.keys.cfg in
/// BepInEx's config folder), read from the keyboard once a frame, and rebound from the key-mapping page.
/// </summary>
internal static class KeyBinds
{
    internal const string FileName = "EvtaNix.ForgeCore.keys.cfg";

    internal static readonly KeyBindBook Book = new();
    internal static readonly KeyCapture Capture = new();

    private static string? _file;
    /// <summary>What the file said, by full id, for actions registered after it was read.</summary>
    private static readonly Dictionary<string, string> Saved = new(StringComparer.Ordinal);
    private static int _frame = -1;

    /// <summary>Reads the saved keys from the config folder.</summary>
    internal static void Load(string configPath)
    {
        _file = Path.Combine(configPath, FileName);
        Saved.Clear();
        if (!File.Exists(_file)) return;
        try
        {
            foreach (var raw in File.ReadAllLines(_file))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                int at = line.IndexOf('=');
                if (at <= 0) continue;
                Saved[line[..at].Trim()] = line[(at + 1)..].Trim();
            }
        }
        catch (Exception e)
        {
            Plugin.Error("ui-key-bindings-could-not-be-read", $"{FileName} could not be read; the mods' keys are their defaults: {e.Message}");
        }
        for (int i = 0; i < Book.Count; i++) Apply(Book[i]);
        Book.Changed();
    }

    /// <summary>A new key action; null when the id is taken.</summary>
    internal static KeyAction Add(UIKitMod mod, string fullId, string nameKey, KeyChord key, KeyMode mode, KeyModes allowed, string groupKey)
    {
        if (Book.IndexOf(fullId) >= 0)
        {
            Plugin.Error("ui-key-action-not-added", $"Key action not added: '{fullId}' is already added.");
            return null;
        }
        if (!KeyModeSet.Allows(allowed, mode)) allowed |= KeyModeSet.Of(mode);
        var entry = new KeyBindBook.Entry
        {
            Mod = mod.Id, FullId = fullId, NameKey = nameKey, GroupKey = groupKey,
            Default = key, DefaultMode = mode, Allowed = allowed, Effective = key, Mode = mode,
        };
        Apply(entry);
        int index = Book.Add(entry);
        entry.Action = new KeyAction(mod, index);
        // The key-mapping page lists the actions through the settings hooks.
        PatchGroups.Ensure(PatchGroup.Settings);
        return entry.Action;
    }

    /// <summary>The saved binding of an entry: chord | mode | hold | window | with game.</summary>
    private static void Apply(KeyBindBook.Entry entry)
    {
        if (!Saved.TryGetValue(entry.FullId, out var text)) return;
        var parts = text.Split('|');
        if (KeyChord.TryParse(parts[0], KnownKey, out var chord, out var problem)) entry.Effective = chord;
        else Plugin.Error("ui-saved-key-not-read", $"{FileName}: {entry.FullId}: {problem}; its default key is used.");
        if (parts.Length > 1 && KeyModeSet.TryParse(parts[1], out var mode) && KeyModeSet.Allows(entry.Allowed, mode)) entry.Mode = mode;
        if (parts.Length > 2 && float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var hold) && hold > 0f) entry.Hold = hold;
        if (parts.Length > 3 && float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var window) && window > 0f) entry.Window = window;
        if (parts.Length > 4 && bool.TryParse(parts[4].Trim(), out var withGame)) entry.WithGame = withGame;
    }

    /// <summary>A key's KeyCode name in its own spelling, or null when Unity has no such key.</summary>
    private static string KnownKey(string text)
        => Enum.TryParse(text, true, out KeyCode key) && Enum.IsDefined(typeof(KeyCode), key) && key != KeyCode.None ? key.ToString() : null;

    private static void Save()
    {
        if (_file == null) return;
        var text = new StringBuilder("# The mods' keys: action = key | mode | hold seconds | double window seconds | with game\n");
        for (int i = 0; i < Book.Count; i++)
        {
            var e = Book[i];
            Saved[e.FullId] = string.Join(" | ", e.Effective.ToString(), e.Mode.ToString(),
                e.Hold.ToString("0.##", CultureInfo.InvariantCulture), e.Window.ToString("0.##", CultureInfo.InvariantCulture),
                e.WithGame ? "true" : "false");
        }
        foreach (var (id, value) in Saved) text.Append(id).Append(" = ").Append(value).Append('\n');
        try { File.WriteAllText(_file, text.ToString()); }
        catch (Exception e) { Plugin.Error("ui-key-bindings-could-not-be-saved", $"{FileName} could not be saved: {e.Message}"); }
    }

    /// <summary>Each frame, before the actions are read.</summary>
    internal static void Update() => Sync();

    /// <summary>Reads every action's key, once a frame however often it is asked.</summary>
    internal static void Sync()
    {
        int frame = Time.frameCount;
        if (frame == _frame) return;
        _frame = frame;
        float now = Time.unscaledTime;
        var mods = HeldMods();
        bool capturing = Capture.Active;
        for (int i = 0; i < Book.Count; i++)
        {
            var entry = Book[i];
            var action = entry.Action;
            var chord = entry.Effective;
            action.Code = !chord.IsNone && Enum.TryParse(chord.Key, true, out KeyCode code) ? (int)code : 0;
            action.OwnMod = (int)chord.Mods;
            // While a key is being read for the page, no action fires. A modifier key bound alone counts as itself.
            bool down = !capturing && action.Code != 0 && UnityEngine.Input.GetKey((KeyCode)action.Code)
                        && (int)(mods & ~KeyChords.ModOf(chord.Key)) == action.OwnMod;
            down |= action.DrivenDown();
            action.Pulse.Step(down, entry.Mode, entry.Hold, entry.Window, now);
        }
    }

    /// <summary>The modifiers held now.</summary>
    internal static KeyMods HeldMods()
    {
        var mods = KeyMods.None;
        if (UnityEngine.Input.GetKey(KeyCode.LeftControl) || UnityEngine.Input.GetKey(KeyCode.RightControl)) mods |= KeyMods.Ctrl;
        if (UnityEngine.Input.GetKey(KeyCode.LeftShift) || UnityEngine.Input.GetKey(KeyCode.RightShift)) mods |= KeyMods.Shift;
        if (UnityEngine.Input.GetKey(KeyCode.LeftAlt) || UnityEngine.Input.GetKey(KeyCode.RightAlt) || UnityEngine.Input.GetKey(KeyCode.AltGr)) mods |= KeyMods.Alt;
        return mods;
    }

    /// <summary>The action's key as shown: the chord's name, kept until the bindings or the language change.</summary>
    internal static string NameOf(KeyAction action)
    {
        if (action.ShownVersion != Book.Version || action.ShownLanguage != UITexts.Language)
        {
            action.ShownName = Display(Book[action.Index].Effective);
            action.ShownVersion = Book.Version;
            action.ShownLanguage = UITexts.Language;
        }
        return action.ShownName;
    }

    /// <summary>A chord as the player reads it: Ctrl+Shift+Alt+ then the key's name; no key in ForgeCore's words.</summary>
    internal static string Display(KeyChord chord)
    {
        if (chord.IsNone) return UIKit.Kit.Text("keys.none");
        var text = new StringBuilder();
        if ((chord.Mods & KeyMods.Ctrl) != 0) text.Append("Ctrl+");
        if ((chord.Mods & KeyMods.Shift) != 0) text.Append("Shift+");
        if ((chord.Mods & KeyMods.Alt) != 0) text.Append("Alt+");
        text.Append(Enum.TryParse(chord.Key, true, out KeyCode key) ? UIKitKeys.Name(key) : KeyNames.Readable(chord.Key));
        return text.ToString();
    }

    internal static void BeginCapture() => Capture.Start();

    internal static KeyCapture.Result StepCapture() => Capture.Step();

    internal static void Set(int index, KeyChord chord)
    {
        Book[index].Effective = chord;
        Changed();
    }

    internal static void SetMode(int index, KeyMode mode)
    {
        var entry = Book[index];
        if (!KeyModeSet.Allows(entry.Allowed, mode)) return;
        entry.Mode = mode;
        Changed();
    }

    internal static void CycleHold(int index)
    {
        Book[index].Hold = Next(KeyBindBook.Holds, Book[index].Hold);
        Changed();
    }

    internal static void CycleWindow(int index)
    {
        Book[index].Window = Next(KeyBindBook.Windows, Book[index].Window);
        Changed();
    }

    internal static void ToggleWithGame(int index)
    {
        Book[index].WithGame = !Book[index].WithGame;
        Changed();
    }

    /// <summary>Every action back to its default key, mode and timings.</summary>
    internal static void ResetAll()
    {
        for (int i = 0; i < Book.Count; i++)
        {
            var e = Book[i];
            e.Effective = e.Default;
            e.Mode = e.DefaultMode;
            e.Hold = KeyBindBook.DefaultHold;
            e.Window = KeyBindBook.DefaultWindow;
            e.WithGame = false;
        }
        Changed();
    }

    private static void Changed()
    {
        Book.Changed();
        Save();
    }

    /// <summary>The value after the current one in a cycle, the first after the last.</summary>
    private static float Next(float[] cycle, float current)
    {
        foreach (var value in cycle)
            if (value > current + 0.001f) return value;
        return cycle[0];
    }
}
