using System.Text.Json;

namespace ForgeCore;

/// <summary>
/// One number for every Forge document format. Minor and patch are changes an
/// older reader can safely ignore. A major change needs a migration, and a
/// file from a newer major is refused outright rather than guessed at.
/// Authority: specs/conventions.md.
/// </summary>
public static class FormatVersion
{
    /// <summary>
    /// Compared as an exact string, so "1.0" or "1.0.0 " does not match.
    /// </summary>
    public const string Current = "1.0.0";

    /// <summary>
    /// True when the document declares exactly <see cref="Current"/>. Absent,
    /// null or different means the caller must refuse the file.
    /// </summary>
    public static bool Matches(JsonElement root, string field = "schemaVersion") =>
        root.ValueKind == JsonValueKind.Object &&
        root.TryGetProperty(field, out var value) &&
        value.ValueKind == JsonValueKind.String &&
        value.GetString() == Current;
}
