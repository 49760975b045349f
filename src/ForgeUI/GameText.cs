using System;
using System.Collections.Generic;
using System.Globalization;
using GameData;

namespace ForgeUI;

/// <summary>
/// Reads the game's text blocks and renders text references of the exact form
/// forge:text:&lt;id&gt;@&lt;language&gt;, where id is a text block id and language a
/// member name of the game's language enum. A reference renders in the requested
/// language, falling back to the reference's own primary language.
/// </summary>
public static class GameText
{
    /// <summary>The marker that starts a text reference.</summary>
    public const string ReferencePrefix = "forge:text:";

    // Each reference is parsed once; the cache is cleared when it is full.
    private const int ParsedCapacity = 2048;
    private static readonly object ParsedGate = new();
    /// <summary>
    /// Failed parses are cached too, so a malformed reference is not parsed again either.
    /// </summary>
    private static readonly Dictionary<string, (bool, Reference)> Parsed = new(StringComparer.Ordinal);

    /// <summary>
    /// Whether a message is a text reference — something to render, never
    /// a string to show as it is.
    /// </summary>
    public static bool IsReference(string? text) => text?.StartsWith(ReferencePrefix, StringComparison.Ordinal) == true;

    /// <summary>
    /// Renders one message to <paramref name="rendered" /> in
    /// <paramref name="language" />, or in the reference's primary language where that
    /// column is empty. True where it rendered or is not a reference at all (then
    /// returned as it is); false when it is a reference that cannot resolve.
    /// </summary>
    public static bool TryRender(string literal, Localization.Language language, out string rendered)
        => TryRender(literal, language, false, out rendered, out _, out _);

    /// <summary>
    /// Renders one message (see <see cref="TryRender(string, Localization.Language, out string)" />),
    /// returning the exception where the render itself failed.
    /// </summary>
    public static bool TryRender(string literal, Localization.Language language, out string rendered, out Exception? error)
        => TryRender(literal, language, false, out rendered, out _, out error);

    /// <summary>
    /// TryRender, except a reference whose columns both hold nothing comes back empty
    /// and true with <paramref name="empty" /> set.
    /// </summary>
    public static bool TryRenderOptional(string literal, Localization.Language language,
        out string rendered, out bool empty, out Exception? error)
        => TryRender(literal, language, true, out rendered, out empty, out error);

    /// <summary>
    /// One language column of a text block. False for an id with no block; a missing
    /// column reads as empty text.
    /// </summary>
    public static bool TryColumn(uint id, Localization.Language language, out string? text, out Exception? error)
    {
        // On every false path, text is "" rather than null.
        text = "";
        error = null;
        try
        {
            var block = TextDataBlock.GetBlock(id);
            // A block whose native object was collected counts as no block.
            if (block == null || block.WasCollected)
                return false;
            text = Column(block, language) ?? "";
            return true;
        }
        catch (Exception e)
        {
            error = e;
            return false;
        }
    }

    /// <summary>The text of a localized text: its text id's text where it has one,
    /// else its untranslated text, else "".</summary>
    public static string Read(Localization.LocalizedText text)
    {
        if (text is null) return "";
        // Id 0 means no text id, so the untranslated text is used.
        if (text.Id == 0) return text.UntranslatedText ?? "";
        return Read(text.Id);
    }

    /// <summary>The game's text for one text id — empty for an id with no text.</summary>
    public static string Read(uint id) => Localization.Text.Get(id) ?? "";

    /// <summary>
    /// A new localized text carrying <paramref name="rendered" /> as its untranslated
    /// text and <paramref name="id" /> as its text id, checked by reading it back.
    /// </summary>
    public static Localization.LocalizedText Localized(string rendered, uint id = 0)
    {
        // Every failure names which step it was.
        var site = "allocate";
        try
        {
            var text = new Localization.LocalizedText();
            site = "write-text"; text.UntranslatedText = rendered;
            site = "write-ids"; text.Id = id; text.OldId = 0;

            // Read back what was written: a native write can fail without throwing.
            site = "readback";
            // A mismatch here is wrapped like any other failure, with site "readback".
            if (text.UntranslatedText != rendered || text.Id != id || text.OldId != 0)
                throw new InvalidOperationException(
                    "The native localized literal did not retain its text and translation ids.");
            return text;
        }
        catch (Exception e) { throw new InvalidOperationException("LocalizedText " + site, e); }
    }

    private static bool TryRender(string literal, Localization.Language language, bool allowEmpty,
        out string rendered, out bool empty, out Exception? error)
    {
        empty = false;
        error = null;
        rendered = literal;

        // A message that is not a reference goes back untouched.
        if (!IsReference(literal)) return true;
        // Once it is a reference, a failure never hands back the raw literal to show.
        rendered = "";

        if (!TryParsed(literal, out var reference, out var primary)) return false;

        try
        {
            var block = TextDataBlock.GetBlock(reference.Id);
            if (block == null || block.WasCollected) return false;

            // The requested language first, then the reference's primary one.
            var text = Column(block, language);
            // IsNullOrEmpty means an empty translation falls back as well, not just a missing one.
            if (string.IsNullOrEmpty(text))
                text = Column(block, primary);
            if (string.IsNullOrEmpty(text)) {
                // Empty in both: a legitimate empty only where the caller allows it.
                empty = true;
                // empty is set either way: TryRender reports false here, and TryRenderOptional
                // reports true with "".
                return allowEmpty;
            }
            rendered = text!;
            return true;
        }
        catch (Exception e) { error = e; return false; }
    }

    // Parses each reference once, through the cache.
    private static bool TryParsed(string literal, out Reference reference, out Localization.Language primary)
    {
        // One lock guards the shared dictionary for both lookup and insert.
        lock (ParsedGate)
        {
            if (!Parsed.TryGetValue(literal, out var parsed))
            {
                var ok = TryParse(literal, out var parsed_reference);
                // The whole cache is cleared at 2048 entries rather than evicting one; later
                // lookups simply parse again.
                if (Parsed.Count >= ParsedCapacity) Parsed.Clear();
                Parsed[literal] = parsed = (ok, parsed_reference);
            }
            reference = parsed.Item2;
            // For a failed parse this is the default Reference's language. It is not used, since
            // false is returned.
            primary = reference.Primary;
            return parsed.Item1;
        }
    }

    /// <summary>Exact-format only; prefix plus non-zero text id plus one language name.</summary>
    private static bool TryParse(string literal, out Reference parsed)
    {
        parsed = default;
        // This relies on the caller having checked the prefix, as TryRender does through
        // IsReference.
        var payload = literal.AsSpan(ReferencePrefix.Length);
        // Exact-format only: no surrounding text, control tokens or mixed messages.
        if (payload.IndexOf(':') >= 0) return false;
        var at = payload.IndexOf('@');
        // at <= 0 rejects a missing '@' and an empty id ("@English"), and the second test rejects
        // an empty language ("12@").
        if (at <= 0 || at == payload.Length - 1) return false;
        var idText = payload[..at];
        var primaryText = (payload[(at + 1)..]).ToString();
        // "+" and whitespace are TryParse's own accepted input, not this format's.
        if (!uint.TryParse(idText, NumberStyles.None, CultureInfo.InvariantCulture, out var id) || id == 0)
            return false;

        // Only an exact member name: Enum.TryParse alone would also accept numbers.
        if (Array.IndexOf(Enum.GetNames<Localization.Language>(), primaryText) < 0
            || !Enum.TryParse(primaryText, false, out Localization.Language primary))
            return false;
        parsed = new Reference(id, primary);
        return true;
    }

    /// <summary>
    /// The column of a text block for one language: English is the block's own
    /// English text, every other language its translation; null for any other value.
    /// </summary>
    private static string? Column(TextDataBlock block, Localization.Language language)
    {
        // Any language not listed gives null, which TryRender treats as empty and falls back from.
        return language switch
        {
            Localization.Language.English => block.English,
            Localization.Language.French => block.French?.Translation,
            Localization.Language.Italian => block.Italian?.Translation,
            Localization.Language.German => block.German?.Translation,
            Localization.Language.Spanish => block.Spanish?.Translation,
            Localization.Language.Russian => block.Russian?.Translation,
            Localization.Language.Portuguese_Brazil => block.Portuguese_Brazil?.Translation,
            Localization.Language.Polish => block.Polish?.Translation,
            Localization.Language.Japanese => block.Japanese?.Translation,
            Localization.Language.Korean => block.Korean?.Translation,
            Localization.Language.ChineseTraditional => block.Chinese_Traditional?.Translation,
            Localization.Language.ChineseSimplified => block.Chinese_Simplified?.Translation,
            _ => null,
        };
    }

    /// <summary>A text ID plus one primary language.</summary>
    private readonly record struct Reference(uint Id, Localization.Language Primary);
}
