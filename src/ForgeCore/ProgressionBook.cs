using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace ForgeCore;

// The loader's book of expedition clears, kept as one file per Rundown. Each file carries its
// format version; a file of another version, or one that cannot be read, is moved aside and
// the Rundown starts from an empty record.
internal static class ProgressionBook
{
    // One file per Rundown, named by its id.
    internal static string PathOf(uint rundownId) => Path.Combine(
        Store.Root, "Progression", rundownId.ToString(CultureInfo.InvariantCulture) + ".forge");

    /// <summary>
    /// A stored file whose schemaVersion differs from this string is moved aside on load, and its
    /// Rundown starts empty. Changing it therefore sets every existing file aside.
    /// </summary>
    internal const string Version = "1.0.0";
    private const string ModId = "EvtaNix.ForgeCore";

    // Files already loaded, kept for the session.
    private static readonly Dictionary<uint, File> Loaded = new();

    internal sealed class File
    {
        public uint rundownId;
        public string schemaVersion = Version;
        public string rundownName = "";

        // Keyed by the expedition key the caller passes in.
        public Dictionary<string, Counts> expeditions =
            new(System.StringComparer.Ordinal);
    }

    // An expedition with no entry reads as no progress.
    internal static ForgeCore.ExpeditionProgress Get(uint rundownId, string key) =>
        For(rundownId).expeditions.TryGetValue(key, out var counts)
            ? new(counts.main, counts.secondary, counts.third, counts.allClear, counts.noBooster)
            : default;

    // Counts each part of the clear once and writes the Rundown's file.
    internal static void Record(ExpeditionClear clear, string key, string rundownName)
    {
        var file = For(clear.RundownId);

        file.rundownName = rundownName;

        if (!file.expeditions.TryGetValue(key, out var counts))
        {
            // An entry exists only once a clear is recorded for the key. Get reads a missing key
            // as default.
            file.expeditions[key] = counts = new Counts();
        }

        if (clear.Main) { counts.main++; }
        if (clear.Secondary) { counts.secondary++; }
        if (clear.Third) { counts.third++; }
        if (clear.AllClear) { counts.allClear++; }
        if (clear.NoBooster) { counts.noBooster++; }

        // The file is written on every Record, even when no flag is set, so the latest rundownName
        // is always stored.
        Store.Write(ModId, PathOf(clear.RundownId), file);
    }

    internal static void Reset(uint rundownId)
    {
        var file = For(rundownId);
        // Only the counts go. The rundownName and the cached File stay.
        file.expeditions.Clear();
        Store.Write(ModId, PathOf(rundownId), file);
    }

    internal static IEnumerable<KeyValuePair<string, Counts>> Expeditions(uint rundownId) =>
        For(rundownId).expeditions;

    internal sealed class Counts
    {
        public int main;
        public int secondary;
        public int third;
        public int allClear;
        public int noBooster;
    }

    // Drops the loaded files; the next read loads them again.
    internal static void Forget() => Loaded.Clear();

    internal static File For(uint rundownId)
    {
        if (Loaded.TryGetValue(rundownId, out var loaded))
        {
            return loaded;
        }

        var path = PathOf(rundownId);
        var read = Store.Read<File>(ModId, path, false);
        // A file that parses but has another version, or has no expeditions map, counts as
        // unreadable just like a failed read.
        var stored = read.Status == StoreStatus.Read && read.Value.schemaVersion == Version
            && read.Value.expeditions != null ? read.Value : null;

        // A file that cannot be read is not a record. It is moved aside for a person to look
        // at, and this Rundown starts a new one from nothing.
        if (stored == null && read.Status != StoreStatus.Missing)
        {
            // Status Read at this point means the version or the map was wrong. Any other status
            // carries its own Detail.
            MoveAside(path, read.Status == StoreStatus.Read
                ? "format version " + read.Value.schemaVersion
                : read.Detail);
        }

        // The fresh record is cached too, so a failed move is not retried on each lookup during
        // the session.
        return Loaded[rundownId] = stored ?? new File { rundownId = rundownId };
    }

    private static void MoveAside(string path, string why)
    {
        var damaged = path + ".damaged-" + System.DateTime.UtcNow.ToString(
            "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        try
        {
            System.IO.File.Move(path, damaged);
            Log.For(ModId).Error("core-progression-file-unreadable",
                "Progression file " + path + " cannot be read (" + why + "); it was moved to "
                + damaged + " and this Rundown starts with no progress.");
        }
        catch (System.Exception ex) when (ex is IOException or System.UnauthorizedAccessException)
        {
            Log.For(ModId).Error("core-progression-file-unreadable",
                "Progression file " + path + " cannot be read (" + why + ") and could not be"
                + " moved aside (" + ex.Message + "); this Rundown shows no progress and none is"
                + " saved this session.");
        }
    }
}
