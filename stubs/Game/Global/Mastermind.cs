// Stand-in for the game's Mastermind, written from ForgeCore's callers.
using System.Runtime.CompilerServices;
using AIGraph;
using UnityEngine;

/// <summary>Starts the enemy waves.</summary>
public class Mastermind : Il2CppSystem.Object
{
    public Mastermind(nint pointer) : base(pointer) { }
    public Mastermind() : base(0) { }

    /// <summary>The waves started, by event ID.</summary>
    public readonly Dictionary<ushort, (AIG_CourseNode Node, uint Settings, uint Population, SurvivalWaveSpawnType SpawnType, Vector3 Position, string Filter)> Waves = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TriggerSurvivalWave(AIG_CourseNode refNode, uint settingsID, uint populationDataID, out ushort eventID,
        SurvivalWaveSpawnType spawnType, float spawnDelay, float areaDistance, Vector3 position, bool playScreamOnSpawn,
        bool customSpawnDirection, Vector3 spawnDirection, string overrideWorldEventFilter)
    {
        // This stub spawns no enemies, unlike the game: it only records the call under an ID
        // counting up from 1.
        eventID = (ushort)(Waves.Count + 1);
        Waves[eventID] = (refNode, settingsID, populationDataID, spawnType, position, overrideWorldEventFilter);
        return true;
    }
}
