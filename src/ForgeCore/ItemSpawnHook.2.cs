using HarmonyLib;

namespace ForgeCore;

/// <summary>
/// Raises <see cref="Items.Spawned"/> after the game's own handling of a replicated item spawn,
/// as the last postfix.
/// </summary>
internal static class ItemSpawnHook
{
    internal static void Start() => Patches.Ensure("Items.Spawned", typeof(ItemSpawnHook));

    [HarmonyPatch(typeof(ItemReplicationManager), nameof(ItemReplicationManager.OnItemSpawn))]
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void SpawnPostfix(pItemSpawnData __0, ItemReplicator __1)
        => Items.RaiseSpawned(__0, __1);
}
