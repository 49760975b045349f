// Stand-in for BepInEx's plug-in attributes (BepInPlugin, BepInDependency), written from ForgeCore's callers.
namespace BepInEx;

[AttributeUsage(AttributeTargets.Class)]
public class BepInPlugin : Attribute
{
    public BepInPlugin(string GUID, string Name, string Version)
    {
        this.GUID = GUID;
        this.Name = Name;
        this.Version = System.Version.Parse(Version);
    }

    public string GUID { get; }

    public string Name { get; }

    public Version Version { get; }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class BepInDependency : Attribute
{
    /// <summary>
    /// Ignores both arguments, unlike BepInEx, which keeps GUID and version.
    /// </summary>
    public BepInDependency(string guid, string version)
    {
    }
}
