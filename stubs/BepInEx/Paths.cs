// Stand-in for BepInEx's Paths, written from ForgeCore's callers: an install's folders, under a game folder that the
// start (or a test) chooses with SetRoot.
namespace BepInEx;

public static class Paths
{
    public static string GameRootPath { get; private set; }

    public static string BepInExRootPath { get; private set; }

    public static string ConfigPath { get; private set; }

    public static string PluginPath { get; private set; }

    public static string CachePath { get; private set; }

    /// <summary>Lays the install out under the game folder: BepInEx/config, BepInEx/plugins, BepInEx/cache.</summary>
    public static void SetRoot(string gameFolder)
    {
        GameRootPath = Path.GetFullPath(gameFolder);
        BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
        ConfigPath = Path.Combine(BepInExRootPath, "config");
        PluginPath = Path.Combine(BepInExRootPath, "plugins");
        CachePath = Path.Combine(BepInExRootPath, "cache");
        Directory.CreateDirectory(ConfigPath);
        Directory.CreateDirectory(PluginPath);
        Directory.CreateDirectory(CachePath);
    }
}
