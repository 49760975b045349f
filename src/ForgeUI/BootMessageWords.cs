using System.Collections.Generic;

namespace ForgeUI;

/// <summary>What a boot message says: a title and its lines.</summary>
public sealed class BootMessageWords
{
    public BootMessageWords(string title, IReadOnlyList<string> lines)
    {
        Title = title ?? "";
        Lines = lines ?? System.Array.Empty<string>();
    }

    public string Title { get; }
    public IReadOnlyList<string> Lines { get; }
}
