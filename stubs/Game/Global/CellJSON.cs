// Stand-in for the game's JSON reader and writer of data blocks (CellJSON), written from ForgeCore's callers. Blocks
// are read and written with System.Text.Json, fields included; the interop wrapper's own members are left out.
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

public static class CellJSON
{
    public static readonly JsonSerializerOptions JSONSettings_GameData = new()
    {
        IncludeFields = true,
        TypeInfoResolver = new DefaultJsonTypeInfoResolver
        {
            Modifiers =
            {
                info =>
                {
                    if (info.Kind != JsonTypeInfoKind.Object) return;
                    for (var i = info.Properties.Count - 1; i >= 0; i--)
                        if (info.Properties[i].AttributeProvider is MemberInfo member
                            && member.DeclaringType == typeof(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase))
                            info.Properties.RemoveAt(i);
                },
            },
        },
    };

    public static T Deserialize<T>(string json, JsonSerializerOptions settings) => JsonSerializer.Deserialize<T>(json, settings);

    public static string SerializeNoFormatting(object value, JsonSerializerOptions settings) =>
        JsonSerializer.Serialize(value, value.GetType(), settings);
}
