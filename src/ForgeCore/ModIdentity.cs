using BepInEx;
using BepInEx.Unity.IL2CPP;

namespace ForgeCore;

/// <summary>A loaded plugin's identity: its guid, version, and a hash of its assembly as it sits on disk.</summary>
public readonly record struct PluginPrint(string Guid, string Version, string DllHash);

/// <summary>One plugin folder's content: its folder name and the fingerprint of its forge folder.</summary>
public readonly record struct ContentPrint(string Package, string Hash);

/// <summary>
/// Fingerprints of the loaded plugins and of the plugin folders' forge content. Every read is best
/// effort: what could not be read is logged and left empty or out.
/// </summary>
public static class InstalledPlugins
{
    /// <summary>Every loaded plugin with a SHA-256 of its assembly file, sorted by guid; an unreadable file gets an empty hash.</summary>
    public static List<PluginPrint> List()
    {
        var prints = new List<PluginPrint>();

        foreach (var plugin in IL2CPPChainloader.Instance.Plugins.Values)
        {
            // An unreadable assembly still lists its plugin, with an empty hash.
            var dll = "";
            try
            {
                using var stream = File.OpenRead(plugin.Location);
                dll = Hash.Sha256Hex(stream);
            }
            catch (Exception e)
            {
                Plugin.Logger.ErrorOnce("core-plugin-could-not-be-hashed-dll", $"Plugin {plugin.Metadata.GUID} could not be hashed ({plugin.Location}); its DLL hash is empty: {e}");
            }

            prints.Add(new PluginPrint(plugin.Metadata.GUID, plugin.Metadata.Version.ToString(), dll));
        }

        // Ordinal guid order keeps the list and the fingerprint independent of load order and
        // culture.
        prints.Sort((a, b) => string.CompareOrdinal(a.Guid, b.Guid));
        return prints;
    }

    /// <summary>
    /// Every plugin folder that has a forge folder, fingerprinted, in ordinal folder order. A plugins
    /// folder that could not be listed yields nothing; a folder that could not be fingerprinted is left out.
    /// </summary>
    public static List<ContentPrint> ContentPrints()
    {
        var prints = new List<ContentPrint>();

        string[] folders;
        try
        {
            folders = Directory.GetDirectories(Paths.PluginPath);
        }
        catch (Exception e)
        {
            Plugin.Logger.ErrorOnce("core-plugins-folder-could-not-be-listed", $"The plugins folder could not be listed for content fingerprints: {e.Message}");
            return prints;
        }

        // Ordinal order keeps the result independent of directory listing order and culture.
        Array.Sort(folders, StringComparer.Ordinal);

        foreach (var folder in folders)
        {
            var forge = Path.Combine(folder, "forge");
            // Folders without a forge folder are skipped without logging.
            if (!Directory.Exists(forge)) continue;

            try
            {
                // Only the folder name is kept, not the full path.
                prints.Add(new ContentPrint(Path.GetFileName(folder), ForgeCore.Fingerprint.OfFolder(forge)));
            }
            catch (Exception e)
            {
                Plugin.Logger.ErrorOnce("core-content-could-not-be-fingerprinted", $"The content of {folder} could not be fingerprinted: {e.Message}");
            }
        }

        return prints;
    }

    /// <summary>A hash over every loaded plugin's guid, version and assembly hash.</summary>
    public static string Fingerprint()
    {
        var fp = new Fingerprint();
        foreach (var print in List())
            fp.Add(print.Guid, print.Version + "|" + print.DllHash);
        return fp.Hex();
    }
}
