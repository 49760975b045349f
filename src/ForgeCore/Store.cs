/*
 * Stores each mod's value as indented JSON in one file per mod and writes it in the background.
 * Before the first write to a path that already exists, Write checks that the file deserializes as
 * T, and it refuses to overwrite a damaged file. It then puts the serialized text into Pending,
 * keyed by path, so a newer write replaces an unsaved older one. It starts one thread-pool drain
 * only if none is already running. WritePending and Flush both call WriteNext, and WriteGate lets
 * only one disk write run at a time.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace ForgeCore;

/// <summary>A mod's data, as Read found it. ForgeCore never needs a mod's schema, so the
/// mod passes T: Missing and Damaged are different things to it, and both are different from
/// a store read on an earlier, dead run that it must not carry forward.</summary>
public readonly record struct StoreRead<T>(StoreStatus Status, T? Value, string Detail);

/// <summary>Where a mod's own slow data goes: one file per mod, written in the background
/// while the game is running.</summary>
public static partial class Store
{
    /// <summary>
    /// IncludeFields makes public fields part of the JSON as well as properties.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        IncludeFields = true
    };

    /// <summary>Paths this run has already checked or queued, so Write validates an
    /// existing file only once.</summary>
    private static readonly HashSet<string> Known = new(StringComparer.OrdinalIgnoreCase);

    private static readonly HashSet<string> Swept = new(StringComparer.OrdinalIgnoreCase);

    internal static string Root { get; set; } = "";

    /// <summary>The latest text per path: writes of a burst coalesce, and disk trails
    /// memory.</summary>
    private static readonly Dictionary<string, (string ModId, string Text)> Pending =
        new(StringComparer.OrdinalIgnoreCase);

    private static readonly object WriteGate = new();
    private static bool _writing;

    public static string PathOf(string modId)
    {
        if (string.IsNullOrWhiteSpace(modId) || modId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new ArgumentException("A mod ID is a plugin GUID usable as a file name.", nameof(modId));
        if (Root.Length == 0)
            throw new InvalidOperationException(
                "The store folder is set when ForgeCore loads; a mod reads or writes its store after that.");
        // With Root "C:\s" and modId "a.b", the path is "C:\s\a.b.forge".
        return Path.Combine(Root, modId + ".forge");
    }

    public static StoreRead<T> Read<T>(string modId) => Read<T>(modId, PathOf(modId));

    public static StoreRead<T> Read<T>(string modId, string path) => Read<T>(modId, path, true);

    public static void WriteText(string path, string text) =>
        WriteBytes(path, new UTF8Encoding(false).GetBytes(text));

    /// <summary>Once per path: removes temporary files an earlier run left behind.</summary>
    private static void Sweep(string path, string folder, string name)
    {
        lock (Swept)
        {
            if (!Swept.Add(path))
                return;
        }

        // A temporary file last written before this process started belongs to an earlier run and
        // is deleted; temporary files from this run are kept.
        var started = Process.GetCurrentProcess().StartTime.ToUniversalTime();
        foreach (var file in Directory.EnumerateFiles(folder, "." + name + ".*.tmp"))
        {
            try
            {
                if (File.GetLastWriteTimeUtc(file) < started)
                    File.Delete(file);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    public static bool Write<T>(string modId, T value) => Write(modId, PathOf(modId), value);

    public static bool Write<T>(string modId, string path, T value)
    {
        try
        {
            bool known;
            // Known is guarded by the Pending lock, the same as Pending itself.
            lock (Pending)
                known = Known.Contains(path);

            if (!known && File.Exists(path))
            {
                try
                {
                    // A file that deserializes to null, such as the JSON literal null, is treated
                    // as damaged too.
                    if (JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json) is null)
                        throw new JsonException("empty");
                }
                catch (JsonException e)
                {
                    Log.For(modId).ErrorOnce("core-store-file-damaged-not-overwritten",
                        $"Store file {path} is damaged; not overwritten: {e}");
                    // The path is not added to Known, so the next Write checks the file again.
                    return false;
                }
            }

            var text = JsonSerializer.Serialize(value, Json);
            lock (Pending)
            {
                Known.Add(path);
                Pending[path] = (modId, text);
                // A drain is already running and will find this entry, because it clears _writing
                // only under this same lock after it sees Pending empty.
                if (_writing)
                    return true;
                _writing = true;
            }

            ThreadPool.QueueUserWorkItem(_ => WritePending());
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            Log.For(modId).ErrorOnce("core-store-file-could-not-be-written",
                $"Store file {path} could not be written: {e}");
            return false;
        }
    }

    public static void Flush()
    {
        // This runs on the caller's thread and can overlap the background drain; WriteGate keeps
        // them from writing at the same time.
        while (WriteNext())
        {
        }
    }

    private static void WritePending()
    {
        while (true)
        {
            lock (Pending)
            {
                if (Pending.Count == 0)
                {
                    // The empty check and clearing the flag happen in one locked step, so an entry
                    // added afterwards starts a new drain.
                    _writing = false;
                    break;
                }
            }
            WriteNext();
        }
    }

    private static bool WriteNext()
    {
        lock (WriteGate)
        {
            string path;
            (string ModId, string Text) entry;
            lock (Pending)
            {
                using var next = Pending.GetEnumerator();
                if (!next.MoveNext())
                    return false;
                (path, entry) = next.Current;
            }

            try
            {
                // The disk write happens outside the Pending lock, so callers of Write are not
                // blocked while a file is being written.
                WriteText(path, entry.Text);
            }
            catch (Exception e)
            {
                // If logging the failure throws, that is swallowed too, so the drain loop keeps
                // going.
                try
                {
                    Log.For(entry.ModId).ErrorOnce("core-store-file-could-not-be-written",
                        $"Store file {path} could not be written: {e}");
                }
                catch
                {
                }
            }

            lock (Pending)
            {
                // The entry is removed only if no newer text arrived during the write; a replaced
                // entry stays and is written on a later pass. An entry whose write failed is
                // removed as well, so it is not retried.
                if (Pending.TryGetValue(path, out var now) && ReferenceEquals(now.Text, entry.Text))
                    Pending.Remove(path);
            }
            return true;
        }
    }
}
