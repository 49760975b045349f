using System;
using HarmonyLib;

namespace ForgeCore;

/// <summary>
/// Raises the level cleanup hook around the game's own cleanup of a level.
/// </summary>
[HarmonyPatch(typeof(LevelGeneration.Builder), nameof(LevelGeneration.Builder.OnLevelCleanup))]
static class LevelCleanupHook
{
    /// <summary>
    /// Before-handlers run ahead of every other prefix. After- and fault-handlers run behind every
    /// other patch, so they see the outcome once all other patches have acted.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPriority(HarmonyLib.Priority.First)]
    static void Before() => GameHooks.LevelCleanup.RunBefore(default);

    [HarmonyPostfix]
    [HarmonyPriority(HarmonyLib.Priority.Last)]
    static void After(bool __runOriginal) => GameHooks.LevelCleanup.RunAfter(default, __runOriginal);

    [HarmonyFinalizer]
    [HarmonyPriority(HarmonyLib.Priority.Last)]
    static Exception? Faulted(Exception? __exception)
    {
        if (__exception != null) GameHooks.LevelCleanup.RunFaulted(default, __exception);
        // Returning the exception unchanged lets it propagate. The hook only observes the fault
        // and never swallows or replaces it.
        return __exception;
    }
}

/// <summary>One random-function placement, as the game made it.</summary>
public sealed class MarkerSpawn
{
    public MarkerSpawn(LG_MarkerSpawner marker, GameData.ExpeditionFunction function,
        float randomSel, float randomRot, float randomRotNoise)
    {
        Marker = marker;
        Function = function;
        RandomSel = randomSel;
        RandomRot = randomRot;
        RandomRotNoise = randomRotNoise;
    }

    /// <summary>The point the game was placing a function at.</summary>
    public LG_MarkerSpawner Marker { get; }
    /// <summary>What the game was putting there.</summary>
    public GameData.ExpeditionFunction Function { get; }
    /// <summary>The roll the game made to choose among that function's packed prefabs.</summary>
    public float RandomSel { get; }
    public float RandomRot { get; }
    public float RandomRotNoise { get; }

    /// <summary>
    /// These stay false and null until the postfix fills them in, so before-handlers always see
    /// them unset.
    /// </summary>
    public bool FunctionWasSpawned { get; internal set; }
    public UnityEngine.GameObject? SpawnedObject { get; internal set; }
    public bool Result { get; internal set; }
}

[HarmonyPatch(typeof(LG_MarkerSpawner), nameof(LG_MarkerSpawner.TrySpawnRandomPrefab))]
static class MarkerSpawnedHook
{
    [HarmonyPrefix]
    [HarmonyPriority(HarmonyLib.Priority.First)]
    static void Before(LG_MarkerSpawner __instance, GameData.ExpeditionFunction func,
        float randomSel, float randomRot, float randomRotNoise, out MarkerSpawn __state)
    {
        // One MarkerSpawn reaches the postfix and the finalizer through __state, so before- and
        // after-handlers share the same object.
        __state = new MarkerSpawn(__instance, func, randomSel, randomRot, randomRotNoise);
        GameHooks.MarkerSpawned.RunBefore(__state);
    }

    [HarmonyPostfix]
    [HarmonyPriority(HarmonyLib.Priority.Last)]
    static void After(MarkerSpawn __state, bool functionWasSpawned,
        UnityEngine.GameObject? spawnedGO, bool __result, bool __runOriginal)
    {
        // These values are read by name from the patched method's parameters and return value once
        // it has returned.
        __state.FunctionWasSpawned = functionWasSpawned;
        __state.SpawnedObject = spawnedGO;
        __state.Result = __result;
        GameHooks.MarkerSpawned.RunAfter(__state, __runOriginal);
    }

    [HarmonyFinalizer]
    [HarmonyPriority(HarmonyLib.Priority.Last)]
    static Exception? Faulted(Exception? __exception, MarkerSpawn __state)
    {
        if (__exception != null) GameHooks.MarkerSpawned.RunFaulted(__state, __exception);
        return __exception;
    }
}

/// <summary>One prefab as a level was being filled in, before or after the game made it.</summary>
public sealed class PrefabBuild
{
    public PrefabBuild(LevelGeneration.LG_PrefabSpawner spawner)
    {
        Spawner = spawner;
    }

    /// <summary>The spawner the game was building.</summary>
    public LevelGeneration.LG_PrefabSpawner Spawner { get; }

    /// <summary>What the game made of it; set once the game has made that one.</summary>
    public UnityEngine.GameObject? Built { get; internal set; }
}

[HarmonyPatch(typeof(LevelGeneration.LG_PrefabSpawner), nameof(LevelGeneration.LG_PrefabSpawner.OnBuild))]
static class PrefabBuiltHook
{
    [HarmonyPrefix]
    [HarmonyPriority(HarmonyLib.Priority.First)]
    static void Before(LevelGeneration.LG_PrefabSpawner __instance, out PrefabBuild __state)
    {
        __state = new PrefabBuild(__instance);
        GameHooks.PrefabBuilt.RunBefore(__state);
    }

    [HarmonyPostfix]
    [HarmonyPriority(HarmonyLib.Priority.Last)]
    static void After(PrefabBuild __state, UnityEngine.GameObject? __result, bool __runOriginal)
    {
        // Built stays null through the before-handlers and is only set here. A skipped original
        // leaves whatever __result holds then.
        __state.Built = __result;
        GameHooks.PrefabBuilt.RunAfter(__state, __runOriginal);
    }

    [HarmonyFinalizer]
    [HarmonyPriority(HarmonyLib.Priority.Last)]
    static Exception? Faulted(Exception? __exception, PrefabBuild __state)
    {
        if (__exception != null) GameHooks.PrefabBuilt.RunFaulted(__state, __exception);
        return __exception;
    }
}

/// <summary>One wave, between the script and the game choosing the enemies.</summary>
public sealed class SurvivalWaveStart
{
    public SurvivalWaveStart(AIGraph.AIG_CourseNode? refNode, uint settingsId, uint populationDataId,
        SurvivalWaveSpawnType spawnType, float spawnDelay, float areaDistance,
        UnityEngine.Vector3 position, bool playScreamOnSpawn, bool customSpawnDirection,
        UnityEngine.Vector3 spawnDirection, string? worldEventFilter)
    {
        RefNode = refNode;
        SettingsId = settingsId;
        PopulationDataId = populationDataId;
        SpawnType = spawnType;
        SpawnDelay = spawnDelay;
        AreaDistance = areaDistance;
        Position = position;
        PlayScreamOnSpawn = playScreamOnSpawn;
        CustomSpawnDirection = customSpawnDirection;
        SpawnDirection = spawnDirection;
        WorldEventFilter = worldEventFilter;
    }

    /// <summary>
    /// Only RefNode, SpawnType, Position and WorldEventFilter can be changed after construction.
    /// The other values are fixed.
    /// </summary>
    public AIGraph.AIG_CourseNode? RefNode { get; set; }
    public uint SettingsId { get; }
    public uint PopulationDataId { get; }
    public SurvivalWaveSpawnType SpawnType { get; set; }
    public float SpawnDelay { get; }
    public float AreaDistance { get; }
    public UnityEngine.Vector3 Position { get; set; }
    public bool PlayScreamOnSpawn { get; }
    public bool CustomSpawnDirection { get; }
    public UnityEngine.Vector3 SpawnDirection { get; }
    public string? WorldEventFilter { get; set; }

    /// <summary>True when a script cancelled the wave before it spawned anyone.</summary>
    public bool Refused { get; private set; }
    public bool Result { get; internal set; }

    /// <summary>
    /// Refused has a private setter and nothing here clears it, so a refusal cannot be withdrawn.
    /// </summary>
    public void Refuse() => Refused = true;
}

/// <summary>Whether the game would call the expedition a failure now.</summary>
public sealed class ExpeditionFailedCheck
{
    /// <summary>What the game reaches before any script saw it.</summary>
    public bool Native { get; internal set; }
    /// <summary>What the game will answer with.</summary>
    public bool Result { get; set; }

    /// <summary>
    /// A single instance is reused for every check rather than one being made per call.
    /// </summary>
    internal static readonly ExpeditionFailedCheck Shared = new();
}

/// <summary>The outcome of the level, settled before anything the game reports about it.</summary>
public sealed class ExpeditionSuccessResult
{
    /// <summary>What the game will say happened.</summary>
    public bool Result { get; internal set; }

    /// <summary>
    /// A single instance is reused for every result rather than one being made per call.
    /// </summary>
    internal static readonly ExpeditionSuccessResult Shared = new();
}

/// <summary>One world event, naming what the game is about to start.</summary>
public sealed class WorldEventCall
{
    internal WorldEventCall(GameData.WardenObjectiveEventData data, float duration)
    {
        Data = data;
        Duration = duration;
    }

    public GameData.WardenObjectiveEventData Data { get; }
    public float Duration { get; }
    public bool Result { get; internal set; }
}
