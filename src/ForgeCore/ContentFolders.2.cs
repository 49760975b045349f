/*
 * Builds a folder index over the plugin path once, then answers lookups from it, appending its
 * build errors on every call.
 */
namespace ForgeCore;

public static class ContentFolders
{
    static ContentFolderIndex? index;

    public static IReadOnlyList<string> Find(string folderName, List<string> errors)
    {
        index ??= ContentFolderIndex.Build(BepInEx.Paths.PluginPath);
        errors.AddRange(index.Errors);
        return index.Find(folderName);
    }
}
