using System;
using System.Collections.Generic;

namespace ForgeCore;

/// <summary>One native data block addition: its table type, name and persistent id, with either
/// JSON content or an existing source id to copy from.</summary>
public readonly record struct NativeDataBlockRegistration(
    string Type,
    string Name,
    uint PersistentId,
    string? Json,
    uint? SourceId = null);

/// <summary>Raised when native tables do not match the ledger after a rollback.</summary>
public sealed class NativeDataBlockAuditException : Exception
{
    /// <summary>
    /// Problems are joined with "; " into the message, and the triggering error is kept as
    /// InnerException.
    /// </summary>
    internal NativeDataBlockAuditException(Exception error, IReadOnlyList<string> problems) :
        base("Native tables do not match the data block ledger after a rollback: " + string.Join("; ", problems), error) =>
        Problems = problems;

    public IReadOnlyList<string> Problems { get; }
}

/// <summary>Raised when a data block claim clashes with an existing one.</summary>
public sealed class NativeDataBlockConflictException : Exception
{
    /// <summary>
    /// The constructor is internal, so callers can catch this error but only this assembly raises
    /// it.
    /// </summary>
    internal NativeDataBlockConflictException(string message) : base(message) { }
}
