// Stand-in for BepInEx's PluginInfo (a loaded plug-in as the chainloader lists it), written from ForgeCore's callers.
namespace BepInEx;

public class PluginInfo
{
    public BepInPlugin Metadata { get; internal set; }

    /// <summary>The plug-in's DLL.</summary>
    public string Location { get; internal set; }

    public object Instance { get; internal set; }
}
