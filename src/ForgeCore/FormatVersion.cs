/*
 * Accepts a JSON object only if the named field is a string exactly equal to Current.
 */
using System.Text.Json;
namespace ForgeCore;

public static class FormatVersion
{
    public const string Current = "1.0.0";
    public static bool Matches(JsonElement root, string field = "schemaVersion") => root.ValueKind == JsonValueKind.Object && root.TryGetProperty(field, out JsonElement value) && value.ValueKind == JsonValueKind.String && value.GetString() == Current;
}
