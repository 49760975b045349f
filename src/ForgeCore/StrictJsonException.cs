using System.Text.Json;

namespace ForgeCore;

/// <summary>
/// Rejection raised by a strict JSON reader, naming the offending member.
/// </summary>
public class StrictJsonException(string field, string message) : Exception(message)
{
    /// <summary>The dotted path of the offending member (`recipe.iron.from`, `mats[12]`), or `""` for a file-level failure.</summary>
    public string Field { get; } = field;
}
