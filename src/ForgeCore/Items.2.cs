using UnityEngine;

namespace ForgeCore;

/// <summary>
/// Item spawning through <see cref="ItemReplicationManager.SpawnItem"/>, the game's own replicated
/// spawn path, and despawning through the same manager.
/// </summary>
public static class Items
{
    /// <summary>Raised after the game handles each replicated item spawn, with the spawn record and the replicator. A handler that throws is logged and the others still run.</summary>
    public static event Action<pItemSpawnData, ItemReplicator>? Spawned;

    /// <summary>Calls every <see cref="Spawned"/> handler in turn.</summary>
    internal static void RaiseSpawned(pItemSpawnData data, ItemReplicator replicator)
    {
        // A copy of the delegate, so handlers that subscribe or unsubscribe during the raise do
        // not change this pass.
        var listeners = Spawned;
        if (listeners is null) return;

        // Each handler is called on its own so that one failure does not skip the rest.
        foreach (Action<pItemSpawnData, ItemReplicator> listener in listeners.GetInvocationList())
        {
            try { listener(data, replicator); }
            catch (Exception e)
            {
                Plugin.Logger.ErrorOnce("core-items-spawned-handler-failed", $"An Items.Spawned handler failed: {e}");
            }
        }
    }

    /// <summary>
    /// Spawns one item at a course node. Returns null with the reason when spawning is not ready,
    /// the item lacks the requested mode, or the manager reported no live replicator.
    /// </summary>
    public static ItemReplicator? Spawn(uint itemId, Player.InventorySlot slot,
        Player.pItemData_Custom? custom, ItemMode mode, Vector3 position, Quaternion rotation,
        AIGraph.AIG_CourseNode node, out ItemSpawnRefusal refusal)
    {
        ArgumentNullException.ThrowIfNull(node);

        var manager = ItemReplicationManager.Current?.m_SNetReplicationManager_Item;

        // WasCollected means the native object behind the manager is gone.
        if (!ItemSpawnManager.ReadyToSpawnItems || manager is null || manager.WasCollected)
        {
            refusal = ItemSpawnRefusal.NotReady;
            return null;
        }

        if (!ItemSpawnManager.ItemHasMode(itemId, mode))
        {
            refusal = ItemSpawnRefusal.ModeMissing;
            return null;
        }

        AIGraph.pCourseNode origin = default;
        origin.Set(node);

        var data = new Player.pItemData
        {
            itemID_gearCRC = itemId,
            slot = slot,
            originLayer = node.LayerType,
            originCourseNode = origin,
        };
        if (custom.HasValue) data.custom = custom.Value;

        // Cleared first so a replicator left by an earlier spawn is not taken as this one's.
        manager.m_internalSpawnCallbackReturnReplicator = null;
        ItemReplicationManager.SpawnItem(data, null, mode, position, rotation, node, null);
        // Whatever the call left in this field is taken as this spawn's replicator.
        var replicator = manager.m_internalSpawnCallbackReturnReplicator;

        // None only with a live replicator; otherwise the result is null with ResultUnavailable.
        refusal = replicator is null || replicator.WasCollected
            ? ItemSpawnRefusal.ResultUnavailable : ItemSpawnRefusal.None;
        return refusal == ItemSpawnRefusal.None ? replicator : null;
    }

    /// <summary>Despawns a replicated item through the game's manager.</summary>
    public static void Despawn(SNetwork.IReplicator replicator)
        => ItemReplicationManager.DeSpawn(replicator);
}

/// <summary>One requested spawn: the gear id and the replication mode it is requested under.</summary>
public sealed class ItemSpawn
{
    public ItemSpawn(uint id, ItemMode mode)
    {
        Id = id;
        Mode = mode;
    }

    public uint Id { get; }

    public ItemMode Mode { get; }

    /// <summary>What the spawn produced, once known.</summary>
    public Item? Item { get; internal set; }
}
