using System;
using System.Collections.Generic;
using System.Globalization;

namespace ForgeCore;

/// <summary>
/// One console stream per mod.
/// </summary>
public sealed class ModLog
{
    private readonly Action<string> _sink;

    // One line per distinct message is enough to keep the trail.
    private readonly HashSet<string> _seen = new(StringComparer.Ordinal);

    internal ModLog(string modId, Action<string> sink)
    {
        ModId = modId;
        _sink = sink;
    }

    public string ModId { get; }

    public void Error(string message) => Write(message);

    public void Error(string code, string detail) => Write(code + ": " + detail);

    /// <summary>Writes each distinct message only once.</summary>
    public void ErrorOnce(string code, string detail) => ErrorOnce(code + ": " + detail);

    public void ErrorOnce(string message)
    {
        // The lock covers only the set, so a slow sink never holds up other threads. The set keeps
        // every distinct message for the log's lifetime.
        lock (_seen)
        {
            if (!_seen.Add(message))
            {
                return;
            }
        }

        Write(message);
    }

    private void Write(string message)
    {
        try
        {
            // A sink may be called from several threads at once. Only the set is locked.
            _sink(message);
        }
        catch (Exception exception)
        {
            // A failing log sink must not take the mod down with it - and must
            // not vanish silently either. Console.Error is all that is left.
            Console.Error.WriteLine(ModId + ": " + message + " (log sink failed: " + exception + ")");
        }
    }
}

/// <summary>
/// The console formatting the mods otherwise copy between each other untagged.
///
/// The first tag is the write level, NOT the mod; the mod id rides in the payload.
/// </summary>
public static class Log
{
    /// <summary>
    /// The one console stream for <paramref name="modId"/>, shared by every
    /// consumer in the process. Create one per mod - the identifier makes
    /// "which of a dozen unrelated mods said that" an answerable question.
    /// </summary>
    public static ModLog For(string modId)
    {
        if (string.IsNullOrWhiteSpace(modId))
        {
            throw new ArgumentException("Name the mod (its plugin GUID).", nameof(modId));
        }

        lock (Logs)
        {
            if (Logs.TryGetValue(modId, out ModLog? existing))
            {
                return existing;
            }

            // The sink factory is read once, when the log is created. Changing Sinks later leaves
            // existing logs on their old sink.
            ModLog created = new(modId, Sinks(modId));
            Logs.Add(modId, created);
            return created;
        }
    }

    private static readonly Dictionary<string, ModLog> Logs = new(StringComparer.Ordinal);

    /// <summary>
    /// By default every line carries "Error" as the first tag and the mod id after it.
    /// </summary>
    internal static Func<string, Action<string>> Sinks { get; set; } = id => message =>
        Console.WriteLine("[Error: " + id + "] " + message);

    /// <summary>Two decimals, invariant culture: position prints that mods
    /// otherwise paste in with <c>ToString()</c> produce a comma in French
    /// and varying noise in every line.</summary>
    public static string Pos(float x, float y, float z) =>
        "(" + x.ToString("0.00", CultureInfo.InvariantCulture) + ", " +
        y.ToString("0.00", CultureInfo.InvariantCulture) + ", " +
        z.ToString("0.00", CultureInfo.InvariantCulture) + ")";

    /// <summary>A scalar for a payload line - the stat and multiplier
    /// prints mods otherwise paste in with <c>ToString()</c>, which is a
    /// comma in French and unrounded noise in every line.</summary>
    public static string Num(double value) =>
        value.ToString("0.##", CultureInfo.InvariantCulture);

    // A Vector3 widens to three floats.
    /// <summary>A position at two decimals, invariant culture.</summary>
    public static string Pos(UnityEngine.Vector3 position) => Pos(position.x, position.y, position.z);
}
