using System;
using AIGraph;
using Agents;
using Enemies;
using GameData;
using UnityEngine;

namespace ForgeCore;

/// <summary>Adding a live enemy.</summary>
public static class EnemySpawn
{
    /// <summary>Enemies built on this base need the arena anchors below.</summary>
    private const string SquidBossBasePrefab = "Assets/AssetPrefabs/Characters/Enemies/Bases/SquidBossBase";
    /// <summary>
    /// Every one of these must exist in the scene before a squid-boss-based enemy can register.
    /// </summary>
    private static readonly string[] SquidBossAnchors =
        ["StartArea", "TopArea", "MidArea", "BotArea"];

    /// <summary>Whether a live allocator exists at all.</summary>
    public static bool Ready
    {
        get
        {
            // A live allocator may already be collected on the native side, so both the null and
            // WasCollected checks are needed.
            var allocator = EnemyAllocator.Current;
            return allocator is not null && !allocator.WasCollected;
        }
    }

    /// <summary>
    /// Spawn a live enemy with no group. <c>null</c> when no allocator is ready.
    /// </summary>
    public static EnemyAgent? Request(uint enemyId, AIG_CourseNode node, AgentMode mode, Vector3 position, Quaternion rotation) =>
        Ready ? EnemyAllocator.Current.SpawnEnemy(enemyId, node, mode, position, rotation, null, -1) : null;

    /// <summary>
    /// The cheap refusal answered before allocating a body that can never register.
    /// </summary>
    public static SpawnRefusal Preflight(uint enemyId, out string? detail)
    {
        detail = null;
        // An unknown id is refused outright; a block with no base prefabs needs no arena check.
        var block = EnemyDataBlock.GetBlock(enemyId);
        if (block is null) return SpawnRefusal.EnemyTypeMissing;
        if (block.BasePrefabs is null) return SpawnRefusal.None;

        foreach (var path in block.BasePrefabs)
        {
            // Ordinal prefix match, so any prefab under the squid boss base path counts.
            if (path is null || !path.StartsWith(SquidBossBasePrefab, StringComparison.Ordinal)) continue;
            foreach (var anchor in SquidBossAnchors)
                if (GameObject.Find(anchor) == null)
                {
                    // Reports the first anchor that is missing; later anchors are not checked.
                    detail = anchor;
                    return SpawnRefusal.ArenaMissing;
                }
        }
        return SpawnRefusal.None;
    }
}
