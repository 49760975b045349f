// Stand-in for BepInEx's IL2CPP chainloader, written from ForgeCore's callers: LoadPlugins (for the start and the
// tests) makes each [BepInPlugin] class of an assembly, calls its Load, lists it in Plugins, then raises Finished.
using System.Reflection;
using BepInEx.Logging;

namespace BepInEx.Unity.IL2CPP;

public class IL2CPPChainloader
{
    private static readonly ManualLogSource Log = Logger.CreateLogSource("BepInEx");

    public static IL2CPPChainloader Instance { get; } = new();

    /// <summary>The loaded plug-ins by GUID.</summary>
    public Dictionary<string, PluginInfo> Plugins { get; } = new();

    public event Action Finished;

    /// <summary>Loads the assembly's plug-ins; one whose Load throws is logged and left out, as BepInEx does.</summary>
    public void LoadPlugins(Assembly assembly)
    {
        foreach (var type in assembly.GetTypes())
        {
            if (type.IsAbstract || !typeof(BasePlugin).IsAssignableFrom(type)
                || type.GetCustomAttribute<BepInPlugin>() is not { } metadata)
                continue;
            try
            {
                var plugin = (BasePlugin)Activator.CreateInstance(type, nonPublic: true);
                plugin.Load();
                Plugins[metadata.GUID] = new PluginInfo { Metadata = metadata, Location = assembly.Location, Instance = plugin };
            }
            catch (Exception e)
            {
                Log.LogError($"Error loading [{metadata.Name} {metadata.Version}]: {(e as TargetInvocationException)?.InnerException ?? e}");
            }
        }
        Finished?.Invoke();
    }
}
