// Stand-in for the game's ItemSpawnManager, written from ForgeCore's callers.

/// <summary>Which items may spawn, and how.</summary>
public static class ItemSpawnManager
{
    public static bool ReadyToSpawnItems { get; set; }

    /// <summary>The modes each item id spawns in; a test fills it.</summary>
    public static readonly Dictionary<uint, List<ItemMode>> Modes = new();

    public static bool ItemHasMode(uint itemID, ItemMode mode) => Modes.TryGetValue(itemID, out var modes) && modes.Contains(mode);

    /// <summary>Makes an item of the data block, in the mode, where it is asked for.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static Item SpawnItem(uint persistentID, ItemMode mode, UnityEngine.Vector3 position, UnityEngine.Quaternion rotation)
    {
        var item = new UnityEngine.GameObject("Item " + persistentID).AddComponent<Item>();
        item.transform.position = position;
        item.transform.rotation = rotation;
        item.pItemData.itemID_gearCRC = persistentID;
        return item;
    }

    /// <summary>The prefabs each item id spawns from, by mode; a test fills it.</summary>
    public static readonly Dictionary<(uint, ItemMode), List<UnityEngine.GameObject>> Prefabs = new();
    public static Il2CppSystem.Collections.Generic.List<UnityEngine.GameObject> GetItemPrefabs(uint itemID, ItemMode mode)
    {
        var list = new Il2CppSystem.Collections.Generic.List<UnityEngine.GameObject>();
        if (Prefabs.TryGetValue((itemID, mode), out var prefabs)) foreach (var p in prefabs) list.Add(p);
        return list;
    }
}
