/*
 * Caches SHA-256 hex digests of files by full path, compared without regard to case, and reuses
 * one while the file's length, last-write time and creation time still match. The cache loads
 * lazily from CacheFile on the first call, under Gate. It is rewritten whole after each new
 * digest. Hashing runs outside the lock.
 */
using System.Security.Cryptography;

namespace ForgeCore;

/// <summary>
/// Hashes that stay off the hot path: the bytes are hashed once per file state, and the state survives restarts in one
/// small shared file. A file whose state changes while it is being hashed is not recorded.
/// </summary>
public static class FileHashes
{
    private static readonly object Gate = new();
    /// <summary>
    /// Null until the first Sha256Hex call loads it; touched only under Gate.
    /// </summary>
    private static Dictionary<string, (string State, string Sha256)>? _known;

    internal static string CacheFile { get; set; }

    public static string Sha256Hex(string path)
    {
        var info = new FileInfo(path);
        var state = Key(info);
        lock (Gate)
        {
            _known ??= Read();
            if (_known.TryGetValue(info.FullName, out var known) && known.State == state)
            {
                return known.Sha256;
            }
        }
        string hash;
        using (var file = info.OpenRead())
        {
            hash = Hash.Sha256Hex(file);
        }
        info.Refresh();
        // The state is read again after hashing, so a file rewritten mid-read is hashed and
        // returned but never cached.
        if (Key(info) == state)
        {
            lock (Gate)
            {
                _known[info.FullName] = (state, hash);
                Write();
            }
        }
        return hash;
    }

    /// <summary>
    /// Tab-separated, so a cache line splits into exactly five fields: path, these three numbers,
    /// hash.
    /// </summary>
    private static string Key(FileInfo info) => info.Length + "\t" + info.LastWriteTimeUtc.Ticks + "\t" + info.CreationTimeUtc.Ticks;

    private static Dictionary<string, (string State, string Sha256)> Read()
    {
        var known = new Dictionary<string, (string State, string Sha256)>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (CacheFile == null || !File.Exists(CacheFile))
            {
                return known;
            }
            foreach (var line in File.ReadAllLines(CacheFile))
            {
                var fields = line.Split('\t');
                // One malformed line drops the whole cache rather than keeping a partial one.
                if (fields.Length != 5 || fields[0].Length == 0 || !long.TryParse(fields[1], out _) || !long.TryParse(fields[2], out _)
                    || !long.TryParse(fields[3], out _) || fields[4].Length != 64 || !LowerHex(fields[4]))
                {
                    known.Clear();
                    return known;
                }
                known[fields[0]] = (fields[1] + "\t" + fields[2] + "\t" + fields[3], fields[4]);
            }
        }
        catch (Exception)
        {
            known.Clear();
        }
        return known;
    }

    private static bool LowerHex(string text)
    {
        foreach (var c in text)
        {
            if (c is not ((>= '0' and <= '9') or (>= 'a' and <= 'f')))
            {
                return false;
            }
        }
        return true;
    }

    private static void Write()
    {
        if (CacheFile == null)
        {
            return;
        }
        var text = new System.Text.StringBuilder();
        // Non-null here because Write is only reached after Sha256Hex has loaded the cache.
        foreach (var (path, (state, hash)) in _known!)
        {
            text.Append(path).Append('\t').Append(state).Append('\t').Append(hash).Append('\n');
        }
        try
        {
            // A failed write is ignored; the in-memory cache still serves this process.
            Store.WriteText(CacheFile, text.ToString());
        }
        catch (Exception)
        {
        }
    }
}
