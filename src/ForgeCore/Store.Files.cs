using System.Text.Json;

namespace ForgeCore;

/// <summary>The store's file half: reading a store file, and replacing one whole.</summary>
public static partial class Store
{
    /// <summary>
    /// One mod's stored value at <paramref name="path"/>, read as JSON. A missing file or one that
    /// will not read is returned as a finding rather than thrown; a file that will not read is left
    /// as it is, and logged when <paramref name="log"/> is set.
    /// </summary>
    public static StoreRead<T> Read<T>(string modId, string path, bool log)
    {
        if (!File.Exists(path))
            return new StoreRead<T>(StoreStatus.Missing, default, path);

        try
        {
            // A file holding only the JSON literal null reads as null, and that is reported as
            // Corrupt, not as Read with no value.
            var value = JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json);
            return value is null
                ? new StoreRead<T>(StoreStatus.Corrupt, default, path + ": empty")
                : new StoreRead<T>(StoreStatus.Read, value, path);
        }
        catch (Exception e) when (e is JsonException or IOException or NotSupportedException
                                   or UnauthorizedAccessException)
        {
            if (log)
                Log.For(modId).Error("core-store-file-cannot-be-read-left",
                    $"Store file {path} cannot be read; it is left as it is: {e}");
            return new StoreRead<T>(StoreStatus.Corrupt, default, path + ": " + e);
        }
    }

    /// <summary>
    /// Replaces a file whole, through a temporary file beside it named <c>.&lt;name&gt;.&lt;id&gt;.tmp</c>,
    /// so a power loss leaves the old file or the new one, never half a file.
    /// </summary>
    public static void WriteBytes(string path, byte[] bytes)
    {
        var full = Path.GetFullPath(path);
        var folder = Path.GetDirectoryName(full)!;
        var name = Path.GetFileName(full);
        Directory.CreateDirectory(folder);
        // Temporary files an earlier run left behind for this path go before the first write.
        Sweep(full, folder, name);

        // A fresh name for each write, opened with CreateNew, so two writers never share or reuse
        // a temporary file.
        var temporary = Path.Combine(folder, "." + name + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write))
            {
                stream.Write(bytes, 0, bytes.Length);
                // Flush(true) forces the bytes to disk before the move, so the file that replaces
                // the old one is already whole.
                stream.Flush(true);
            }

            // The move replaces the old file in one step, so a reader sees the old bytes or the
            // new, never a mix.
            File.Move(temporary, full, overwrite: true);
        }
        catch
        {
            // The temporary file is not left behind; a failed delete cannot hide the first error.
            try { File.Delete(temporary); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            throw;
        }
    }
}
