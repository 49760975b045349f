namespace ForgeCore;

/// <summary>
/// The game hooks behind <see cref="ReplicationMisses"/>. One hook sees the bytes each
/// replication packet carries. The other sees each replicator key as the game assigns it.
/// </summary>
internal static class ReplicationMissHook
{
    /// <summary>
    /// Last priority so that this prefix sees the packet after other mods' prefixes; the method
    /// name is spelled as the game spells it.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(SNetwork.SNet_Replication), "RecieveBytes")]
    [HarmonyLib.HarmonyPrefix]
    [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)]
    static void Received (Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<byte> bytes,
        uint size, ulong messagerID) => ReplicationMisses.Received(bytes, size, messagerID);

    /// <summary>
    /// A postfix, so the key is recorded only after the game has made the assignment.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(SNetwork.SNet_Replication), "AssignReplicatorKey")]
    [HarmonyLib.HarmonyPostfix]
    static void Assigned (SNetwork.IReplicator replicator, ushort key, bool isRecall)
        => ReplicationMisses.KeyAssigned(replicator, key, isRecall);
}
