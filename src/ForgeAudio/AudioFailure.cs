namespace ForgeAudio;

/// <summary>Why something of the kit failed: a code and a sentence for the log. The default value
/// is no failure (AudioError.None).</summary>
public readonly struct AudioFailure
{
    public AudioFailure(AudioError code, string detail)
    {
        Code = code;
        Detail = detail;
    }

    public AudioError Code { get; }

    /// <summary>Null on the default value.</summary>
    public string? Detail { get; }

    public override string ToString() => Detail is null ? Code.ToString() : Code + ": " + Detail;
}
