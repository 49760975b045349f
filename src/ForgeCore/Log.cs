using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace ForgeCore;

public static class Log
{
    /// <summary>
    /// Prints up to two decimals without trailing zeros, with a dot in any locale: 2.50 prints
    /// "2.5" and 3 prints "3".
    /// </summary>
    public static string Num(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns the log for one mod, creating it on first use.
    /// </summary>
    public static ModLog For(string modId)
    {
        if (string.IsNullOrWhiteSpace(modId))
            throw new System.ArgumentException("Name the mod (its plugin GUID).", nameof(modId));
        // The lock makes concurrent first calls for one id share a single log and its dedupe sets.
        lock (Logs)
        {
            // Ids match ordinally, so ids that differ only in case get separate logs.
            if (Logs.TryGetValue(modId, out ModLog existing))
                return existing;
            // Sinks is read only here, so replacing it later leaves existing logs on their old
            // sink.
            ModLog log = new ModLog(modId, Sinks(modId));
            Logs.Add(modId, log);
            return log;
        }
    }

    public static string Pos(float x, float y, float z) =>
        "(" + x.ToString("0.00", CultureInfo.InvariantCulture)
        + ", " + y.ToString("0.00", CultureInfo.InvariantCulture)
        + ", " + z.ToString("0.00", CultureInfo.InvariantCulture) + ")";

    public static string Pos(Vector3 position) => Pos(position.x, position.y, position.z);

    /// <summary>
    /// Check this before writing heavy diagnostics.
    /// </summary>
    public static bool Developer { get; internal set; }

    /// <summary>
    /// Whether Development has loaded.
    /// </summary>
    public static bool DevelopmentInstalled { get; internal set; }

    /// <summary>Every mod's loggers, by mod id.</summary>
    private static readonly Dictionary<string, ModLog> Logs =
        new Dictionary<string, ModLog>(System.StringComparer.Ordinal);

    /// <summary>Makes the sink for a mod id; by default it writes to the console's error stream.</summary>
    internal static System.Func<string, System.Action<string>> Sinks { get; set; } =
        id => message => System.Console.Error.WriteLine("[Error: " + id + "] " + message);
}
