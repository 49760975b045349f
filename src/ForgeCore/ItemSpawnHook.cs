using HarmonyLib;
using SNetwork;

namespace ForgeCore;

/// <summary>
/// Every item whose spawn the game finished, with its replicator.
/// </summary>
internal static class ItemSpawnHook
{
    internal static void Start() => Patches.Ensure("Items.Spawned", typeof(ItemSpawnHook));

    /// <summary>
    /// Priority.Last makes this run after other postfixes, so handlers see the spawn once they have
    /// finished.
    /// </summary>
    [HarmonyPatch(typeof(ItemReplicationManager), nameof(ItemReplicationManager.OnItemSpawn))]
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void SpawnPostfix(pItemSpawnData __0, ItemReplicator __1) => Items.RaiseSpawned(__0, __1);
}
