// Stand-in for BepInEx's ConfigDefinition (a setting's section and key), written from ForgeCore's callers.
namespace BepInEx.Configuration;

public sealed record ConfigDefinition
{
    public ConfigDefinition(string section, string key)
    {
        Section = section;
        Key = key;
    }

    public string Section { get; }

    public string Key { get; }

    public override string ToString() => Section + "." + Key;
}
