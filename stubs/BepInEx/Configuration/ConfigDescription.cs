// Stand-in for BepInEx's ConfigDescription (a setting's description and accepted values), written from ForgeCore's
// callers.
namespace BepInEx.Configuration;

public class ConfigDescription
{
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
    {
        Description = description ?? "";
        AcceptableValues = acceptableValues;
    }

    public string Description { get; }

    public AcceptableValueBase AcceptableValues { get; }
}
