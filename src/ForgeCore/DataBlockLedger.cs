/*
 * Records one owner row per table name and id, and decides whether a new claim is free, a repeat
 * of the same claim, or a conflict. Decide takes the table as a string, while Owns, Forget and
 * TryGet use the Type's Name, so both must name the table the same way.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ForgeCore;

/// <summary>Records which mod owns each native data block claim, keyed by table and id.</summary>
internal sealed class DataBlockLedger
{
    private readonly Dictionary<(string Table, uint Id), Row> _owners = new();

    internal static readonly DataBlockLedger Shared = new();

    internal DataBlockResult Decide(string table, uint id, string modId, string name, string existingName)
    {
        if (id == 0)
            throw new ArgumentOutOfRangeException(nameof(id), "Data block ID 0 is never valid.");
        if (string.IsNullOrEmpty(name))
            throw new ArgumentException("Name the data block.", nameof(name));
        // A null existing name means the claim is free, even if the ledger still holds a row for
        // that key.
        if (existingName is null)
            return DataBlockResult.Free;
        // A repeat needs the ledger row's mod and name to match, and the existing native name to
        // equal the name too; anything else is a conflict.
        if (_owners.TryGetValue((table, id), out var owner) &&
            owner.Mod == modId && owner.Name == name && existingName == name)
            return DataBlockResult.AlreadyAdded;
        return DataBlockResult.Conflict;
    }

    /// <summary>
    /// Replaces any earlier row for the same key.
    /// </summary>
    internal void Owns(Type table, uint id, string modId, string name, object? value) =>
        _owners[(table.Name, id)] = new Row(modId, name, table, value);

    internal void Forget(Type table, uint id) =>
        _owners.Remove((table.Name, id));
    internal bool TryGet(Type table, uint id, out Row row) =>
        _owners.TryGetValue((table.Name, id), out row);
    internal string? OwnerOf(string table, uint id) =>
        _owners.TryGetValue((table, id), out var row) ? row.Mod : null;
    internal IEnumerable<(uint Id, Row Row)> Rows =>
        _owners.Select(static pair => (pair.Key.Id, pair.Value));

    internal readonly record struct Row(string Mod, string Name, Type Table, object? Value);
}
