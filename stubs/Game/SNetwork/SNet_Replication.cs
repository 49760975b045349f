// Stand-in for the game's SNet_Replication, written from ForgeCore's callers: the table of replicators by key.
// ForgeCore patches RecieveBytes and AssignReplicatorKey.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace SNetwork;

public class SNet_Replication : Il2CppSystem.Object
{
    /// <summary>Keys below this are the managers'; from here the self-managed replicators', then the dynamic ones'.</summary>
    public const ushort SELFMANAGED_REPLICATOR_INDEX_START = 256;
    public const ushort DYNAMIC_REPLICATOR_INDEX_START = 1024;

    public SNet_Replication(nint pointer) : base(pointer) { }
    public SNet_Replication() : base(0) { }

    public static Il2CppReferenceArray<IReplicator> s_replicatorSlots;
    public static ushort s_highestSlotUsed_Manager;
    public static ushort s_highestSlotUsed_SelfManaged = SELFMANAGED_REPLICATOR_INDEX_START;
    public static ushort s_highestSlotUsed_Dynamic = DYNAMIC_REPLICATOR_INDEX_START;

    /// <summary>A replication packet arrives: the first two bytes are the replicator's key.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void RecieveBytes(Il2CppStructArray<byte> bytes, uint size, ulong messagerID)
    {
    }

    /// <summary>Puts the replicator into the table under its key.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void AssignReplicatorKey(IReplicator replicator, ushort key, bool isRecall)
    {
        if (s_replicatorSlots != null && key < s_replicatorSlots.Length) s_replicatorSlots[key] = replicator;
    }
}
