/*
 * Keeps one process-wide record of which mod and name own each (table, ID) data block slot, and
 * classifies a proposed block as free, already added or conflicting. Decide compares the slot's
 * current name with that record, Owns writes it and OwnerOf reads it.
 */
namespace ForgeCore;

internal sealed class DataBlockLedger
{
    internal static readonly DataBlockLedger Shared = new();

    private readonly Dictionary<(string Table, uint Id), (string ModId, string Name)> _owners = [];

    internal DataBlockResult Decide(
        string table, uint id, string modId, string name, string existingName)
    {
        if (id == 0)
            throw new ArgumentOutOfRangeException(
                nameof(id), "Data block ID 0 is never valid.");
        if (string.IsNullOrEmpty(name))
            throw new ArgumentException(
                "Name the data block.", nameof(name));

        // A null current name means the slot is empty, so it is free whatever the ledger holds.
        if (existingName == null)
            return DataBlockResult.Free;
        // A slot is AlreadyAdded only if this same mod recorded this same name there and the slot
        // still holds it; any other mod, or an unrecorded slot, is a conflict.
        return _owners.TryGetValue((table, id), out var owner) &&
                owner.ModId == modId && owner.Name == name &&
                existingName == name
            ? DataBlockResult.AlreadyAdded
            : DataBlockResult.Conflict;
    }

    internal void Owns(string table, uint id, string modId, string name)
        => _owners[(table, id)] = (modId, name);

    internal string OwnerOf(string table, uint id)
        => _owners.TryGetValue((table, id), out var owner) ? owner.ModId : null;
}
