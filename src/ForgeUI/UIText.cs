namespace ForgeUI;

/// <summary>
/// A text a mod shows: a key of its words files, read in the language being shown, or a plain text shown as it
/// is. A string given where a UIText is wanted is a key; a key the words lack shows as itself.
/// </summary>
public sealed class UIText
{
    private readonly string _value;
    private readonly bool _plain;

    private UIText(string value, bool plain)
    {
        _value = value ?? "";
        _plain = plain;
    }

    /// <summary>No text.</summary>
    public static UIText Empty { get; } = new UIText("", true);

    /// <summary>A text shown as it is, in every language.</summary>
    public static UIText Plain(string text) => new UIText(text, true);

    /// <summary>A key of the mod's words files.</summary>
    public static implicit operator UIText(string key) => key == null ? null : new UIText(key, false);

    /// <summary>The text in the language being shown, read from the given words; a key with no words shows as itself.</summary>
    public string In(UITexts texts) => _plain || _value.Length == 0 ? _value : texts?.Text(_value) ?? _value;

    public override string ToString() => _value;
}
