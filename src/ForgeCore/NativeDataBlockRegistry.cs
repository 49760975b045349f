/*
 * Public types for native data block registration: one block's description, with an optional
 * source ID, and exceptions for a conflict or a failed table rollback.
 */
using System.Reflection.Emit;
using GameData;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.Runtime;

namespace ForgeCore;

public readonly record struct NativeDataBlockRegistration(
    string Type,
    string Name,
    uint PersistentId,
    string Json,
    uint? SourceId = null);

public sealed class NativeDataBlockRollbackException : Exception
{
    /// <summary>
    /// The failure that stopped the rollback becomes the inner exception.
    /// </summary>
    internal NativeDataBlockRollbackException(Exception error)
        : base("Native table rollback failed.", error)
    {
    }
}

public sealed class NativeDataBlockConflictException : Exception
{
    internal NativeDataBlockConflictException(string message)
        : base(message)
    {
    }
}
