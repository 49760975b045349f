using Il2CppInterop.Runtime.InteropTypes;

namespace ForgeCore;

/// <summary>One game-owned Il2Cpp modifier table. Keep the value returned by ModifierTable, not a copied pointer, when a component needs to notice replacement or destruction.</summary>
public sealed class ModifierTable
{
    private readonly ModifierInstance _table;

    internal ModifierTable(ModifierInstance table)
    {
        _table = table;
        // Captured once. IsLive compares it with the wrapper's current pointer, so a replaced
        // native table reads as not live.
        Pointer = ((Il2CppObjectBase)table).Pointer;
    }

    public IntPtr Pointer { get; }

    public bool IsLive => ((Il2CppObjectBase)_table).Pointer == Pointer;

    public bool Holds(uint id)
    {
        if (!IsLive) throw new InvalidOperationException("The game's modifier table was replaced.");
        return (_table.m_idToModificationInstanceValue
            ?? throw new InvalidOperationException("The game's modifier table is unavailable.")).ContainsKey(id);
    }
}
