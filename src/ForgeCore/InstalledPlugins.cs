/*
 * Builds, once per session and only when first asked, two snapshots of the install: the BepInEx
 * plugins with their GUID, version and SHA-256 of their DLL, and the plugin subfolders holding a
 * "forge" folder with that folder's fingerprint. A third value fingerprints the plugin snapshot
 * and reads it first, so asking for it also builds that list. Reading failures are logged once and
 * degrade to an empty hash or a missing entry rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Unity.IL2CPP;

namespace ForgeCore;

/// <summary>
/// What is installed in this game: every loaded BepInEx plugin with the hash of
/// its DLL, and every plugin folder holding a forge folder with the fingerprint
/// of its content.
///
/// Read once per session: a change after the first read is not seen; swapping
/// a mod takes a restart.
/// </summary>
public static class InstalledPlugins
{
    private static readonly Lazy<IReadOnlyList<PluginPrint>> Plugins = new(ReadPlugins);
    private static readonly Lazy<IReadOnlyList<ContentPrint>> Content = new(ReadContent);
    /// <summary>
    /// Entries are fed in the GUID order ReadPlugins sorted them into, each as GUID plus
    /// "version|hash".
    /// </summary>
    private static readonly Lazy<string> PluginsFingerprint = new(() =>
    {
        var fp = new Fingerprint();
        foreach (var plugin in Plugins.Value)
            fp.Add(plugin.Guid, plugin.Version + "|" + plugin.DllHash);
        return fp.Hex();
    });

    public static IReadOnlyList<PluginPrint> List() => Plugins.Value;

    private static IReadOnlyList<PluginPrint> ReadPlugins()
    {
        var list = new List<PluginPrint>();
        foreach (var plugin in IL2CPPChainloader.Instance.Plugins.Values)
        {
            // A DLL that cannot be opened keeps the empty hash, so its plugin still appears and
            // still counts toward the fingerprint.
            string hash = "";
            try
            {
                using var stream = File.OpenRead(plugin.Location);
                hash = Hash.Sha256Hex(stream);
            }
            catch (Exception ex)
            {
                Plugin.Logger.ErrorOnce("core-plugin-could-not-be-hashed-dll",
                    "Plugin " + plugin.Metadata.GUID + " could not be hashed (" + plugin.Location + "); its DLL hash is empty: " + ex);
            }

            list.Add(new PluginPrint(plugin.Metadata.GUID, plugin.Metadata.Version.ToString(), hash));
        }

        // Ordinal sorting makes the order independent of the chainloader's dictionary order and of
        // culture.
        list.Sort((a, b) => string.CompareOrdinal(a.Guid, b.Guid));
        return list;
    }

    public static IReadOnlyList<ContentPrint> ContentPrints() => Content.Value;

    private static IReadOnlyList<ContentPrint> ReadContent()
    {
        var list = new List<ContentPrint>();
        string[] folders;
        try
        {
            folders = Directory.GetDirectories(Paths.PluginPath);
        }
        catch (Exception ex)
        {
            Plugin.Logger.ErrorOnce("core-plugins-folder-could-not-be-listed",
                "The plugins folder could not be listed for content fingerprints: " + ex.Message);
            // The empty list returned here is what the Lazy keeps for the rest of the session.
            return list;
        }

        // Ordinal sorting gives a stable order regardless of how the file system lists folders.
        Array.Sort(folders, StringComparer.Ordinal);
        foreach (var dir in folders)
        {
            string forge = Path.Combine(dir, "forge");
            if (!Directory.Exists(forge))
                continue;
            try
            {
                // The entry is named by the folder's last path segment; a folder that throws is
                // left out while the others continue.
                list.Add(new ContentPrint(Path.GetFileName(dir), ForgeCore.Fingerprint.OfFolder(forge)));
            }
            catch (Exception ex)
            {
                Plugin.Logger.ErrorOnce("core-content-could-not-be-fingerprinted",
                    "The content of " + dir + " could not be fingerprinted: " + ex.Message);
            }
        }

        return list;
    }

    public static string Fingerprint() => PluginsFingerprint.Value;
}
