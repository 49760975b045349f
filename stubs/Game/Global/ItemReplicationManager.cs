// Stand-in for the game's ItemReplicationManager, written from ForgeCore's callers.
using UnityEngine;

/// <summary>Spawns and despawns items over the network. Current starts empty.</summary>
public class ItemReplicationManager : Il2CppSystem.Object
{
    public ItemReplicationManager(nint pointer) : base(pointer)
    {
    }

    public ItemReplicationManager() : base(0)
    {
    }

    public static ItemReplicationManager Current { get; set; }

    public SNet_ReplicationManager_Item m_SNetReplicationManager_Item;

    /// <summary>Spawns an item: a replicator is made, handed to OnItemSpawn and left in the return slot.</summary>
    public static void SpawnItem(pItemData data, delItemCallback callback, ItemMode mode, Vector3 position, Quaternion rotation, AIGraph.AIG_CourseNode courseNode, Player.PlayerAgent owner)
    {
        var manager = Current?.m_SNetReplicationManager_Item;
        var spawnData = new pItemSpawnData { mode = mode };
        var replicator = new ItemReplicator();
        OnItemSpawn(spawnData, replicator);
        if (manager != null) manager.m_internalSpawnCallbackReturnReplicator = replicator;
    }

    public static void SpawnGear(Gear.GearIDRange gear, delItemCallback callback, ItemMode mode, Vector3 position, Quaternion rotation, AIGraph.AIG_CourseNode courseNode, Player.PlayerAgent owner, float ammo, float ammoMaxCap)
    {
    }

    /// <summary>Despawns an item: its replicator is gone.</summary>
    public static void DeSpawn(SNetwork.IReplicator replicator) => replicator.WasCollected = true;

    /// <summary>Runs when an item has spawned (patched by Items.Spawned).</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void OnItemSpawn(pItemSpawnData spawnData, ItemReplicator replicator)
    {
    }

    /// <summary>The game's callback for a spawned item.</summary>
    public class delItemCallback : Il2CppSystem.Object
    {
        public delItemCallback(nint pointer) : base(pointer)
        {
        }

        public delItemCallback() : base(0)
        {
        }
    }
}
