using System;
using Agents;
using Il2CppSystem.Collections.Generic;

namespace ForgeCore;

/// <summary>Adds and removes game-owned value-modifier contributions. Keep the returned id when a caller needs to read its current game output; remove that same id to give the contribution back.</summary>
public static class AgentModifiers
{
    /// <summary>Whether the game has created its modifier manager.</summary>
    public static bool Ready => AgentModifierManager.Current != null;

    /// <summary>
    /// Add and Clear choose the synced or local call from this at the moment they run, not from the
    /// path the id was added on.
    /// </summary>
    private static bool Synced => AgentModifierManager.Current?.m_modificationPacket is not null;

    /// <summary>Add a contribution; the game computes its allowed upper bound while it does.</summary>
    public static uint Add(Agent agent, AgentModifier modifier, float amount)
    {
        if (agent == null) throw new ArgumentNullException(nameof(agent));
        var id = Synced
            ? AgentModifierManager.AddSyncedModifierValue(agent, modifier, amount, 0)
            : AgentModifierManager.AddModifierValue(agent, modifier, amount, 0);
        AgentModifierManager.ApplyModifier(agent, modifier, 1);
        return id;
    }

    /// <summary>Reads one live entry from the game's owned table. Return false when the agent, the game's entry, or an earlier identity claim is no longer there.</summary>
    public static bool TryRead(Agent agent, uint id, AgentModifier modifier, out ModifierReading reading)
    {
        reading = default;
        // A null instance or a zero pointer means the native table is gone.
        if (!AgentModifierManager.TryGetModifierInstance(agent, out var instance) || instance is null
            || instance.Pointer == System.IntPtr.Zero) return false;
        var table = instance.m_idToModificationInstanceValue
            ?? throw new System.InvalidOperationException("The game's modifier table is unavailable.");
        if (!table.ContainsKey(id)) return false;
        var entry = table[id];
        // An id that now names another modifier or a rate-driven entry is not this contribution.
        // Throwing here avoids returning someone else's numbers.
        if (entry.Modifier != modifier || entry.DeltaPerSec != 0)
            throw new InvalidOperationException("The game's modifier entry " + id + " is not the contribution that was added.");
        reading = new(entry.OriginalValue, entry.CachedValue, entry.TimeStamp);
        return true;
    }

    /// <summary>The sum of this modifier's currently cached contributions. False when the agent has no live synchronised table.</summary>
    public static bool TryTotal(Agent agent, AgentModifier modifier, out float total)
    {
        total = 0;
        if (!AgentModifierManager.TryGetModifierInstance(agent, out var instance) || instance is null
            || instance.Pointer == System.IntPtr.Zero) return false;
        var table = instance.m_idToModificationInstanceValue
            ?? throw new System.InvalidOperationException("The game's modifier table is unavailable.");
        foreach (var pair in table)
            if (pair.Value.Modifier == modifier && pair.Value.DeltaPerSec == 0)
                total += pair.Value.CachedValue;
        return true;
    }

    /// <summary>Remove a contribution.</summary>
    public static void Clear(uint id)
    {
        // Chosen at call time, as in Add.
        if (Synced) AgentModifierManager.ClearSyncedModifierChange(id);
        else AgentModifierManager.ClearModifierChange(id);
    }
}
