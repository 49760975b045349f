/*
 * Builds one folder index over the plugin path on the first lookup and reuses it for every later
 * search.
 */
using System.Collections.Generic;
using BepInEx;

namespace ForgeCore;

public static class ContentFolders
{
    private static ContentFolderIndex index;

    public static IReadOnlyList<string> Find(string folderName, List<string> errors)
    {
        if (index == null) index = ContentFolderIndex.Build(Paths.PluginPath);
        // The index's build errors are appended to the caller's list on every call, not only the
        // first.
        errors.AddRange(index.Errors);
        return index.Find(folderName);
    }
}
