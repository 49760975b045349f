using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace ForgeUI;

/// <summary>
/// A mod's words, read from its words files: one file per language, named by the language's code
/// (<c>en.forge</c>, <c>zh.forge</c> ...), each a JSON object of keys and their texts. A text is looked up in the
/// language being shown, then in English, and a key found in neither shows as itself. The files are read at the
/// first look-up.
/// </summary>
public sealed class UITexts
{
    /// <summary>The language shown when nothing else is chosen, and the one a missing text falls back to.</summary>
    private const string English = "en";

    private readonly string _owner;
    private readonly Func<IEnumerable<KeyValuePair<string, string>>> _load;
    private readonly Action<string> _onProblem;
    /// <summary>Texts by language code, then by key; null until the files are read.</summary>
    private Dictionary<string, Dictionary<string, string>>? _languages;

    /// <summary>
    /// The words of an owner (named in messages), read from the (file name, file text) pairs the loader gives;
    /// each problem found in them is told to onProblem.
    /// </summary>
    internal UITexts(string owner, Func<IEnumerable<KeyValuePair<string, string>>> load, Action<string> onProblem)
    {
        _owner = owner;
        _load = load;
        _onProblem = onProblem;
    }

    /// <summary>The code of the language texts are shown in.</summary>
    public static string Language { get; private set; } = English;

    /// <summary>Goes up by one each time the language changes, so a cached text can tell it is stale.</summary>
    public static int Version { get; private set; }

    /// <summary>Raised after the language changed.</summary>
    public static event Action? Changed;

    /// <summary>
    /// A language code as it is compared: trimmed, in lower case, with '-' between its parts ("zh_CN" gives
    /// "zh-cn"). Null gives "".
    /// </summary>
    public static string Normalize(string code) => (code ?? "").Trim().ToLowerInvariant().Replace('_', '-');

    /// <summary>The code of one of the game's languages by the game's name for it, or null when it has none.</summary>
    internal static string? GameLanguageCode(string gameName) => gameName switch
    {
        "English" => "en",
        "French" => "fr",
        "Italian" => "it",
        "German" => "de",
        "Spanish" => "es",
        "Russian" => "ru",
        "Portuguese_Brazil" => "pt-br",
        "Polish" => "pl",
        "Japanese" => "ja",
        "Korean" => "ko",
        "ChineseTraditional" => "zh-tw",
        "ChineseSimplified" => "zh",
        _ => null,
    };

    /// <summary>Shows texts in another language; a change raises the version and <see cref="Changed"/>.</summary>
    internal static void SetLanguage(string code)
    {
        var language = Normalize(code);
        if (language.Length == 0 || language == Language) return;
        Language = language;
        Version++;
        Changed?.Invoke();
    }

    /// <summary>
    /// The text of a key in the language shown, with {0}, {1} ... filled from args; the key itself when no
    /// words file has it.
    /// </summary>
    public string Text(string key, params object[] args)
    {
        if (!TryText(key, out var text)) return key ?? "";
        if (args == null || args.Length == 0) return text!;
        try
        {
            return string.Format(CultureInfo.InvariantCulture, text!, args);
        }
        catch (FormatException)
        {
            _onProblem(_owner + ": the text of '" + key + "' in " + Language + " does not fit its " + args.Length + " value(s): " + text);
            return text!;
        }
    }

    /// <summary>Whether a words file has the key, in the language shown or in English, and its text.</summary>
    public bool TryText(string key, out string? text)
    {
        text = null;
        if (string.IsNullOrEmpty(key)) return false;
        var languages = _languages ??= Read();
        return languages.TryGetValue(Language, out var shown) && shown.TryGetValue(key, out text)
            || TryBase(languages, key, out text)
            || languages.TryGetValue(English, out var english) && english.TryGetValue(key, out text);
    }

    /// <summary>A regional language ("zh-tw") falls back to its base language ("zh") before English.</summary>
    private static bool TryBase(Dictionary<string, Dictionary<string, string>> languages, string key, out string? text)
    {
        text = null;
        int dash = Language.IndexOf('-');
        return dash > 0 && languages.TryGetValue(Language[..dash], out var common) && common.TryGetValue(key, out text);
    }

    /// <summary>Reads every words file the loader gives; a file or entry that will not read is told and left out.</summary>
    private Dictionary<string, Dictionary<string, string>> Read()
    {
        var languages = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        IEnumerable<KeyValuePair<string, string>> files;
        try
        {
            files = _load();
        }
        catch (Exception e)
        {
            _onProblem(_owner + ": the words files could not be listed: " + e.Message);
            return languages;
        }

        foreach (var (file, content) in files)
        {
            var language = Normalize(Path.GetFileNameWithoutExtension(file));
            if (language.Length == 0)
            {
                _onProblem(_owner + ": " + file + " names no language.");
                continue;
            }
            if (!languages.TryGetValue(language, out var table))
                languages[language] = table = new Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                using var document = JsonDocument.Parse(content ?? "", new JsonDocumentOptions
                {
                    CommentHandling = JsonCommentHandling.Skip,
                    AllowTrailingCommas = true,
                });
                if (document.RootElement.ValueKind != JsonValueKind.Object)
                {
                    _onProblem(_owner + ": " + file + " must be a JSON object of keys and texts.");
                    continue;
                }
                foreach (var entry in document.RootElement.EnumerateObject())
                {
                    if (entry.Value.ValueKind != JsonValueKind.String)
                        _onProblem(_owner + ": " + file + ": the text of '" + entry.Name + "' is not a string.");
                    else if (!table.TryAdd(entry.Name, entry.Value.GetString()!))
                        _onProblem(_owner + ": " + file + ": '" + entry.Name + "' is given twice; the first is kept.");
                }
            }
            catch (JsonException e)
            {
                _onProblem(_owner + ": " + file + " is not valid JSON: " + e.Message);
            }
        }
        return languages;
    }
}
