using System.Text.Json;

namespace ForgeCore;

/// <summary>What a read from the store found.</summary>
public readonly record struct StoreRead<T>(StoreStatus Status, T Value, string Detail);

/// <summary>
/// A <c>.forge</c> JSON file per mod, in which that mod keeps its data.
/// </summary>
public static class Store
{
    /// <summary>
    /// The folder of every <c>.forge</c> file.
    /// </summary>
    internal static string Root { get; set; } = Path.Combine(AppContext.BaseDirectory, "ForgeCoreStore");

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, IncludeFields = true };

    /// <summary>
    /// The path of one mod's store file, such as
    /// <c>ForgeCoreStore/com.example.mod.forge</c>.
    /// </summary>
    public static string PathOf(string modId)
    {
        // A mod ID becomes a file name as it stands, so an empty ID or one with a separator or
        // other invalid character is refused rather than let reach outside Root.
        if (string.IsNullOrWhiteSpace(modId)
            || modId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            throw new ArgumentException(
                "A mod ID is a plugin GUID usable as a file name.", nameof(modId));
        }

        return Path.Combine(Root, modId + ".forge");
    }

    /// <summary>
    /// One mod's stored value, read as JSON. A missing file or one that will
    /// not read is returned to the caller as a finding rather than thrown; a
    /// file that will not read is logged and left as it is.
    /// </summary>
    public static StoreRead<T> Read<T>(string modId)
    {
        var path = PathOf(modId);
        if (!File.Exists(path))
        {
            return new StoreRead<T>(StoreStatus.Missing, default!, path);
        }

        try
        {
            // A file holding only the JSON literal null reads as null, and that is reported as
            // Corrupt, not as Read with no value.
            var value = JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json);
            return value is null
                ? new StoreRead<T>(StoreStatus.Corrupt, default!, path + ": empty")
                : new StoreRead<T>(StoreStatus.Read, value, path);
        }
        catch (Exception ex) when (ex is JsonException or IOException or NotSupportedException
                                    or UnauthorizedAccessException)
        {
            Log.For(modId).Error(
                "core-store-file-cannot-be-read-left",
                $"Store file {path} cannot be read; it is left as it is: {ex}");
            return new StoreRead<T>(StoreStatus.Corrupt, default!, path + ": " + ex);
        }
    }

    /// <summary>
    /// Writes a text file by replacing it whole, through a temporary file
    /// beside it, so a power loss leaves the old file or the new one, never
    /// half a file.
    /// </summary>
    public static void WriteText(string path, string text)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // A fresh name for each write, opened with CreateNew, so two writers never share or reuse
        // a temporary file.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            var encodedText = new System.Text.UTF8Encoding(false).GetBytes(text);
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write))
            {
                stream.Write(encodedText, 0, encodedText.Length);
                // Flush(true) forces the bytes to disk before the move, so the file that replaces
                // the old one is already whole.
                stream.Flush(true);
            }

            // The move replaces the old file in one step, so a reader sees the old text or the
            // new, never a mix.
            File.Move(temporary, path, overwrite: true);
        }
        catch
        {
            // The temporary file is not left behind.
            try { File.Delete(temporary); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            // The first exception is rethrown; a failed delete is swallowed so it cannot hide it.
            throw;
        }
    }

    /// <summary>
    /// Writes a mod's value as JSON. An existing file that does not read back
    /// is not overwritten, and a failure is logged rather than thrown.
    /// </summary>
    public static bool Write<T>(string modId, T value)
    {
        var path = PathOf(modId);
        try
        {
            // The old file is read back first: a file that no longer parses may still hold data a
            // person can recover, and writing would erase it.
            if (File.Exists(path))
            {
                try
                {
                    if (JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json) is null)
                    {
                        throw new JsonException("empty");
                    }
                }
                catch (JsonException ex)
                {
                    Log.For(modId).Error(
                        "core-store-file-damaged-not-overwritten",
                        $"Store file {path} is damaged; not overwritten: {ex}");
                    return false;
                }
            }

            WriteText(path, JsonSerializer.Serialize(value, Json));
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            Log.For(modId).Error(
                "core-store-file-could-not-be-written",
                $"Store file {path} could not be written: {ex}");
            return false;
        }
    }
}
