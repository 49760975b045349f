using System;
using Player;
using UnityEngine;

namespace ForgeCore;

/// <summary>
/// Spawning game items through the game's own path. The replicator a spawn
/// produced is reached inside the call only, through the replication manager's
/// return slot, which every spawn overwrites.
/// </summary>
public static class Items
{
    public static event Action<pItemSpawnData, ItemReplicator>? Spawned;

    internal static void RaiseSpawned(pItemSpawnData data, ItemReplicator replicator)
        => Plugin.Logger.RaiseEach(Spawned, data, replicator, "core-items-spawned-handler-failed", "Items.Spawned");

    /// <summary>
    /// The item a spawn produced, or null with the reason.
    /// </summary>
    public static ItemReplicator? Spawn(uint itemId, Player.InventorySlot slot, pItemData_Custom? custom,
        ItemMode mode, Vector3 position, Quaternion rotation, AIGraph.AIG_CourseNode node, out ItemSpawnRefusal refusal)
    {
        // A null node is a caller error, thrown rather than reported as a refusal.
        if (node == null)
            throw new ArgumentNullException(nameof(node));

        // WasCollected means the managed wrapper no longer has a live game object behind it.
        var manager = ItemReplicationManager.Current?.m_SNetReplicationManager_Item;
        if (!ItemSpawnManager.ReadyToSpawnItems || manager == null || manager.WasCollected)
        {
            refusal = ItemSpawnRefusal.NotReady;
            return null;
        }

        if (!ItemSpawnManager.ItemHasMode(itemId, mode))
        {
            refusal = ItemSpawnRefusal.ModeMissing;
            return null;
        }

        var courseNode = default(AIGraph.pCourseNode);
        courseNode.Set(node);
        var data = new pItemData
        {
            itemID_gearCRC = itemId,
            slot = slot,
            originLayer = node.LayerType,
            originCourseNode = courseNode,
        };
        if (custom.HasValue) data.custom = custom.Value;

        // Cleared first so a replicator left by an earlier spawn is not taken for this one's.
        manager.m_internalSpawnCallbackReturnReplicator = null;
        ItemReplicationManager.SpawnItem(data, null, mode, position, rotation, node, null);
        // Read straight after the call, before any other spawn can overwrite the slot.
        var replicator = manager.m_internalSpawnCallbackReturnReplicator;
        // A missing or collected replicator counts as refused; every refusal returns null.
        refusal = replicator == null || replicator.WasCollected ? ItemSpawnRefusal.ResultUnavailable : ItemSpawnRefusal.None;
        return refusal == ItemSpawnRefusal.None ? replicator : null;
    }

    public static void Despawn(SNetwork.IReplicator replicator) => ItemReplicationManager.DeSpawn(replicator);
}

/// <summary>
/// One item of a level, and the game's object for it once one is found.
/// </summary>
public sealed class ItemSpawn(uint id, ItemMode mode)
{
    public uint Id { get; } = id;

    public ItemMode Mode { get; } = mode;

    public Item? Item { get; internal set; }
}
