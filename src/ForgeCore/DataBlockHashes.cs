/*
 * Computes one hash per game data block type, so two loaders can compare a mod's data. It finds
 * the block types by reflection, reads each type's rows through its static methods, and hashes
 * each row's serialized JSON with runtime state removed. The row hashes are sorted before being
 * combined, so the order the table returns rows in does not change the result. A type that throws
 * while being read is named in the unreadable list instead of getting a hash.
 */
using System.Reflection;

namespace ForgeCore;

// Ordered by real type name so two loaders log the same mod's hash under the same labels.
public static class DataBlockHashes
{
    public static SortedDictionary<string, string> ByType(out List<string> unreadable)
    {
        var hashes = new SortedDictionary<string, string>(StringComparer.Ordinal);
        unreadable = new List<string>();
        foreach (var type in BlockTypes())
        {
            try
            {
                var block = typeof(GameData.GameDataBlockBase<>).MakeGenericType(type);
                // Skips the type only when IsLoaded exists and returns false; if the method is
                // missing, the type is still read.
                if (block.GetMethod("IsLoaded", BindingFlags.Public | BindingFlags.Static)?.Invoke(null, null)
                    is bool loaded && !loaded)
                    continue;
                // A type with no GetAllBlocks, or one that returns something other than an
                // enumerable, gets no entry at all.
                if (block.GetMethod("GetAllBlocks", BindingFlags.Public | BindingFlags.Static)?.Invoke(null, null)
                    is not System.Collections.IEnumerable rows)
                    continue;
                var hashed = new List<(uint Id, string Hash)>();
                foreach (var row in rows)
                    if (row != null)
                        hashed.Add((row.GetType().GetProperty("persistentID")?.GetValue(row) is uint id ? id : 0,
                            new Fingerprint().Add("json", NativeDataBlockTables.WithoutRuntimeState(
                                type.Name, NativeDataBlockTables.Serialize(row))).Hex()));
                // Sorting by id, then by hash, puts rows with the same id in a fixed order, so
                // duplicates still hash the same way.
                hashed.Sort((x, y) => x.Id != y.Id ? x.Id.CompareTo(y.Id) : string.CompareOrdinal(x.Hash, y.Hash));
                var hash = new Fingerprint();
                foreach (var (id, h) in hashed)
                    hash.Add(id.ToString(System.Globalization.CultureInfo.InvariantCulture), h);
                // Adding the row count means an empty table still gets a hash for its type.
                hashes[type.Name] = hash.Add("count", hashed.Count).Hex();
            }
            catch (Exception e) { unreadable.Add(type.Name + " (" + e.GetType().Name + ")"); }
        }
        return hashes;
    }

    static IEnumerable<Type> BlockTypes()
    {
        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            // Only assemblies whose name ends in "-ASM" are searched.
            if (!(asm.GetName().Name ?? "").EndsWith("-ASM", StringComparison.Ordinal)) continue;
            Type[] types;
            try { types = asm.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray()!; }
            foreach (var type in types)
            {
                var gen = type.BaseType;
                // Matches types that derive directly from GameDataBlockBase of themselves and are
                // not abstract; a type further down the hierarchy is not found.
                if (gen != null && gen.IsGenericType && gen.GetGenericTypeDefinition() == typeof(GameData.GameDataBlockBase<>)
                    && gen.GetGenericArguments()[0] == type && !type.IsAbstract) yield return type;
            }
        }
    }
}
