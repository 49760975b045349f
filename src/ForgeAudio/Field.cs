namespace ForgeAudio;

/// <summary>One setting of cues.forge: its key, its kind and its limits (whole-number limits for
/// integers and lists, number limits for numbers and ranges; both inclusive).</summary>
internal sealed class Field
{
    internal Field(string key, FieldKind kind, float min = 0, float max = 0)
    {
        Key = key;
        Kind = kind;
        MinF = min;
        MaxF = max;
    }

    internal string Key { get; }
    internal FieldKind Kind { get; }
    internal int MinI => (int)MinF;
    internal int MaxI => (int)MaxF;
    internal float MinF { get; }
    internal float MaxF { get; }
}
