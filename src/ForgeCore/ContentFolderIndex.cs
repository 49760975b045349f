using System.Collections.Generic;
using System.IO;

namespace ForgeCore;

/// <summary>
/// The folders under a root, keyed by the name a caller asks for.
///
/// A folder is found by its name wherever it lies under the root. Built once and then only read, so no
/// request walks the disk.
/// </summary>
internal sealed class ContentFolderIndex
{
    private readonly Dictionary<string, SortedSet<string>> byName =
        new(System.StringComparer.OrdinalIgnoreCase);

    internal List<string> Errors { get; } = new();

    internal static ContentFolderIndex Build(string root)
    {
        var index = new ContentFolderIndex();
        var pending = new Stack<string>();
        pending.Push(root);

        while (pending.Count != 0)
        {
            var folder = pending.Pop();

            string[] children;
            try
            {
                // A folder that cannot be listed is recorded and skipped, so one unreadable branch
                // never ends the whole build.
                children = Directory.GetDirectories(folder);
            }
            catch (System.Exception e)
            {
                index.Errors.Add($"{folder}: could not enumerate folders: {e}");
                continue;
            }

            foreach (var child in children)
            {
                var name = Path.GetFileName(child);

                if (!index.byName.TryGetValue(name, out var paths))
                {
                    // An ordinal set drops duplicate paths and keeps the order fixed regardless of
                    // enumeration order.
                    index.byName[name] = paths = new SortedSet<string>(System.StringComparer.Ordinal);
                }

                paths.Add(Path.GetFullPath(child));
                // The child is pushed as listed, not as its full path; links back to an ancestor
                // would be walked again.
                pending.Push(child);
            }
        }

        return index;
    }

    /// <summary>Every folder carrying the name, in an order that does not change between builds, or none.</summary>
    internal IReadOnlyList<string> Find(string folderName) =>
        !byName.TryGetValue(folderName, out var paths)
            ? System.Array.Empty<string>()
            : new List<string>(paths);
}
