namespace ForgeVisual;

/// <summary>Why an imported model was refused: a code that names the kind of failure, and the detail of this one.</summary>
public sealed class ImportedModelFailure
{
    public ImportedModelFailure(string code, string detail)
    {
        Code = code;
        Detail = detail;
    }

    /// <summary>The kind of failure, such as <c>imported-model-descriptor-invalid</c>.</summary>
    public string Code { get; }

    /// <summary>What exactly was wrong.</summary>
    public string Detail { get; }

    public override string ToString() => Code + ": " + Detail;
}
