using System.Numerics;

namespace ForgeCore;

/// <summary>A live table fixed at one object's address.</summary>
public sealed class ModifierTable
{
    private readonly ModifierInstance _table;

    internal ModifierTable(ModifierInstance table)
    {
        _table = table;
        // The address is caught at creation, so a later object at a different address makes IsLive
        // false.
        Pointer = table.Pointer;
    }

    /// <summary>The table object this view stands for.</summary>
    public nint Pointer { get; }

    /// <summary>False once the table no longer stands at <see cref="Pointer"/>.</summary>
    public bool IsLive => _table.Pointer == Pointer;

    /// <summary>Whether this table holds contribution <paramref name="id"/>.</summary>
    public bool Holds(uint id)
    {
        if (!IsLive)
        {
            throw new InvalidOperationException("The game's modifier table was replaced.");
        }

        return (_table.m_idToModificationInstanceValue ?? throw new InvalidOperationException(
            "The game's modifier table is unavailable."))
            .ContainsKey(id);
    }
}

/// <summary>
/// One contribution exactly as the game holds it: its base, its modified value,
/// and when it last changed.
/// </summary>
public readonly record struct ModifierReading(
    float Original,
    float Cached,
    float TimeStamp);

/// <summary>
/// Changes to a player's modifiers, added where the game adds its own.
/// </summary>
/// <remarks>
/// A change is synced when the game's manager syncs changes, and is held until
/// it is cleared by its id.
/// </remarks>
public static partial class AgentModifiers
{
    /// <summary>
    /// True once the game has a modifier manager to add to.
    /// </summary>
    public static bool Ready => global::AgentModifierManager.Current != null;

    /// <summary>
    /// Whether the game's manager has a packet to sync changes with.
    /// </summary>
    private static bool Synced => global::AgentModifierManager.Current?.m_modificationPacket != null;

    /// <summary>
    /// Adds a change to one of the agent's modifiers, synced when the game
    /// syncs changes, and returns its id.
    /// </summary>
    public static uint Add(Agents.Agent agent, global::AgentModifier modifier, float amount)
    {
        if (agent == null)
        {
            throw new ArgumentNullException(nameof(agent));
        }

        // Synced is read once, so the call that adds and the log line agree on which path was
        // taken.
        var synced = Synced;
        var id = synced
            ? global::AgentModifierManager.AddSyncedModifierValue(agent, modifier, amount, 0f)
            : global::AgentModifierManager.AddModifierValue(agent, modifier, amount, 0f);
        // This line also calls ApplyModifier on the agent, so taking it out changes more than the
        // log.
        Plugin.Diag.LogInfo("[diag1110] modifier.add entry=" + (synced ? "synced" : "local")
            + " modifier=" + modifier + " amount=" + amount + " id=" + id
            + " held=" + (TableOf(agent)?.Holds(id) ?? false)
            + " applied=" + global::AgentModifierManager.ApplyModifier(
                agent, modifier, 1f));
        return id;
    }

    /// <summary>One contribution by its id, or false if none stands.</summary>
    public static bool TryRead(
        Agents.Agent agent,
        uint id,
        global::AgentModifier modifier,
        out ModifierReading reading)
    {
        reading = default;
        // A missing table or one at address zero means no reading, not an error.
        if (!global::AgentModifierManager.TryGetModifierInstance(agent, out var table)
            || table == null || table.Pointer == nint.Zero)
        {
            return false;
        }

        var values = table.m_idToModificationInstanceValue ?? throw new InvalidOperationException(
            "The game's modifier table is unavailable.");
        if (!values.ContainsKey(id))
        {
            return false;
        }

        var value = values[id];
        // An id that holds another modifier, or a changing value, throws instead of returning the
        // wrong figure.
        if (value.Modifier != modifier || value.DeltaPerSec != 0f)
        {
            throw new InvalidOperationException(
                $"The game's modifier entry {id} is not the contribution that was added.");
        }

        reading = new ModifierReading(value.OriginalValue, value.CachedValue, value.TimeStamp);
        return true;
    }

    /// <summary>The sum of the agent's steady contributions to <paramref name="modifier"/>.</summary>
    public static bool TryTotal(Agents.Agent agent, global::AgentModifier modifier, out float total)
    {
        total = 0f;
        if (!global::AgentModifierManager.TryGetModifierInstance(agent, out var table)
            || table == null || table.Pointer == nint.Zero)
        {
            return false;
        }

        var values = table.m_idToModificationInstanceValue ?? throw new InvalidOperationException(
            "The game's modifier table is unavailable.");
        foreach (var pair in values)
        {
            var value = pair.Value;
            // Only contributions with no change per second count, matching what TryRead accepts.
            if (value.Modifier == modifier && value.DeltaPerSec == 0f)
            {
                total += value.CachedValue;
            }
        }

        return true;
    }

    /// <summary>
    /// Drops one contribution, synced when the game syncs changes.
    /// </summary>
    public static void Clear(uint id)
    {
        // Clearing goes the same synced or local way as Add did, while the packet exists.
        if (Synced)
        {
            global::AgentModifierManager.ClearSyncedModifierChange(id);
            return;
        }

        global::AgentModifierManager.ClearModifierChange(id);
    }
}
