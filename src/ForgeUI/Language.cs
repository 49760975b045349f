namespace ForgeUI;

using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;

/// <summary>
/// Which language of the loaded mods' texts ForgeUI shows: the one chosen at
/// ForgeCore's language setting, or the game's language when the setting is Auto.
/// </summary>
internal static class Language
{
    /// <summary>
    /// The setting's value that follows the game.
    /// </summary>
    internal const string Auto = "Auto";

    /// <summary>
    /// How often, in seconds, the watch reads the game's language again while
    /// it waits for it.
    /// </summary>
    private const float GameInterval = 0.25f;

    /// <summary>
    /// The language setting, null before it is bound.
    /// </summary>
    private static ConfigEntry<string>? _setting;

    /// <summary>
    /// When the game's language is read again on the watch's wait.
    /// </summary>
    private static float _nextGameRead;

    /// <summary>
    /// Whether reading the game's language has failed before, telling once
    /// about it rather than each ask.
    /// </summary>
    private static bool _gameUnreadable;

    /// <summary>
    /// Whether the watch is still waiting for the game's language.
    /// </summary>
    private static bool _waitingForGame;

    /// <summary>
    /// Binds the setting and follows it, the game and a switch by either.
    /// </summary>
    internal static void Bind()
    {
        _setting = ForgeCore.Settings.Bind(
            "EvtaNix.ForgeCore", "Language", "Language", Auto,
            "The language of the texts mods show through ForgeUI: Auto follows the game's language; or a "
            + "language code such as zh or en. A language a mod has no file for shows its English texts.", null);
        _setting.SettingChanged += (_, _) => Apply();

        ForgeCore.GameEvents.LanguageChanged += Apply;
        UITexts.Changed += UIKit.LanguageSwitched;

        // The first Apply runs on the next Update, not here.
        _waitingForGame = true;
    }

    /// <summary>
    /// Reads the language again once in a while as long as the game's
    /// language is waited for.
    /// </summary>
    internal static void Update()
    {
        if (!_waitingForGame)
        {
            return;
        }

        float now = ForgeCore.Frame.UnscaledTime;
        if (now < _nextGameRead)
        {
            return;
        }
        // Example: a read at 10.0 seconds waits until 10.25 before reading again.
        _nextGameRead = now + GameInterval;
        Apply();
    }

    /// <summary>
    /// Sets the texts' language from the setting, or from the game's language
    /// when the setting follows the game.
    /// </summary>
    private static void Apply()
    {
        // Before Bind there is no setting to read.
        if (_setting == null)
        {
            return;
        }

        // Cleared before reading so that only the not-yet-available case below turns the retries
        // back on; a set language, an unknown game name or a failed read all stop them.
        _waitingForGame = false;
        var chosen = UITexts.Normalize(_setting.Value);
        string language;
        // An empty value follows the game just like auto.
        if (chosen.Length != 0 && chosen != "auto")
        {
            language = chosen;
        }
        else if (!TryGameLanguage(out string name))
        {
            // A missing service keeps waiting; once a read has thrown, waiting stops for good,
            // since _gameUnreadable never resets.
            _waitingForGame = !_gameUnreadable;
            return;
        }
        else
        {
            var code = UITexts.GameLanguageCode(name);
            if (code == null)
            {
                // A game language with no code leaves the current texts language unchanged.
                return;
            }
            language = code;
        }

        UITexts.SetLanguage(language);
    }

    /// <summary>
    /// Asks the game which language it uses, whether that could be read.
    /// A failure is told the first time only.
    /// </summary>
    private static bool TryGameLanguage(out string name)
    {
        name = "";
        try
        {
            var service = Localization.Text.TextLocalizationService;
            if (service == null)
            {
                return false;
            }
            name = service.CurrentLanguage.ToString();
            return true;
        }
        catch (Exception exception)
        {
            // Told once only, however often the read fails.
            if (!_gameUnreadable)
            {
                Plugin.Error("ui-games-language-could-not-be-read", "The game's language could not be read; texts stay " + UITexts.Language
                    + ": " + exception);
            }
            _gameUnreadable = true;
            return false;
        }
    }

    /// <summary>
    /// The texts of the mod with a BepInEx GUID: its language files in the
    /// lang folder next to its plugin file.
    /// </summary>
    internal static UITexts ForPlugin(string modId)
    {
        string? folder = null;
        BepInEx.PluginInfo? loaded = null;
        // ForgeCore's own folder comes from its assembly rather than the chainloader.
        if (modId == "EvtaNix.ForgeCore")
        {
            folder = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location)!, "lang");
        }
        else if ((IL2CPPChainloader.Instance?.Plugins.TryGetValue(modId, out loaded) ?? false)
            && !string.IsNullOrEmpty(loaded!.Location))
        {
            folder = Path.Combine(Path.GetDirectoryName(loaded.Location)!, "lang");
        }

        if (folder == null)
        {
            // The error is raised inside the loader, so it is told only when that loader runs, not
            // when these texts are made.
            return new UITexts(modId, () =>
            {
                Plugin.Error("ui-no-loaded-plugin-has-this-id", modId + ": no loaded plugin has this ID, so its language files "
                    + "cannot be found; texts show their keys. Pass your plugin GUID to UIKit.Mod.");
                return Array.Empty<KeyValuePair<string, string>>();
            },
            message => Plugin.Error("ui-language-file-problem", message));
        }

        return InFolder(modId + " (" + Shown(folder) + ")", folder);
    }

    /// <summary>
    /// The texts whose language files are in a folder: every file in it with
    /// the extension forge, in ordinal order of their paths; a file that cannot
    /// be read is reported and left out.
    /// </summary>
    internal static UITexts InFolder(string owner, string folder)
    {
        return new UITexts(owner, () =>
        {
            var files = new List<KeyValuePair<string, string>>();
            if (!Directory.Exists(folder))
            {
                return files;
            }

            var names = Directory.GetFiles(folder, "*.forge");
            // Directory.GetFiles gives no set order, so sorting makes the load order the same on
            // every machine and culture.
            Array.Sort(names, StringComparer.Ordinal);
            foreach (var file in names)
            {
                try
                {
                    // Keyed by the bare file name, not the full path.
                    files.Add(new KeyValuePair<string, string>(Path.GetFileName(file), File.ReadAllText(file)));
                }
                catch (Exception exception)
                {
                    Plugin.Error("ui-could-not-be-read", owner + ": " + Path.GetFileName(file) + " could not be read: " + exception);
                }
            }

            return files;
        }, message => Plugin.Error("ui-language-file-problem", message));
    }

    /// <summary>
    /// The path as shown in messages: inside the BepInEx folder, relative to
    /// it with the posix "/" separator, elsewhere the full path.
    /// </summary>
    private static string Shown(string path)
    {
        string relative = Path.GetRelativePath(BepInEx.Paths.BepInExRootPath, path);
        // A path outside the root starts with ".."; example: plugins\X\lang under the root shows
        // as plugins/X/lang.
        return relative.StartsWith("..", StringComparison.Ordinal) ? path : ForgeCore.PosixPath.ToPosix(relative);
    }
}
