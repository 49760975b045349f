/*
 * Turns the game's repeated "Borken cell" error into one line per roomless grid cell per level,
 * when the BorkenCellOnce setting is on. A log listener watches for the first such line from any
 * source, and the next frame callback then applies the volume lookup patch once. Recording starts
 * only after a level has finished building. When the game's own lookup fails, the postfix records
 * the roomless cell, and later lookups in that cell answer false without running the game's
 * lookup. Level build start and cleanup clear the recorded cells and grids.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using GTFO.API;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;
using ForgeCore;
using BepInEx.Logging;
using LevelGeneration;

namespace ForgeCore;

// Answers the geomorph volume lookup from the stacked volumes first. A cell
// outside every room that the game already refused once is refused again
// here, so the game's "Borken cell" line is not written for it a second time.
internal static class GeomorphVolumeLookupHook
{
    // __state is false only when the original lookup is left to run.
    [HarmonyPatch(typeof(AIGraph.AIG_GeomorphNodeVolume),
                  nameof(AIGraph.AIG_GeomorphNodeVolume.TryGetGeomorphVolume))]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.VeryHigh)]
    private static bool Prefix(eDimensionIndex dimensionIndex, Vector3 pos,
                               ref AIGraph.AIG_GeomorphNodeVolume resultingGeoVolume,
                               ref bool __result, out bool __state)
    {
        __state = true;

        // A stacked volume wins even over a recorded cell, and the original lookup is skipped.
        if (StackedVolumes.TryPick(dimensionIndex, pos, out AIGraph.AIG_GeomorphNodeVolume volume))
        {
            resultingGeoVolume = volume;
            __result = true;
            return false;
        }

        try
        {
            // Skipping the original here is what keeps the game's error line from being written
            // again for this cell.
            if (BorkenCells.AlreadyWritten(dimensionIndex, pos))
            {
                resultingGeoVolume = null;
                __result = false;
                return false;
            }
        }
        catch (System.Exception ex)
        {
            // A failed check falls through to the original lookup, so the lookup then behaves as
            // if unpatched.
            Plugin.Logger.ErrorOnce("core-borken-cell-check-failed", $"Checking a Borken cell failed: {ex}");
        }

        __state = false;
        return true;
    }

    [HarmonyPatch(typeof(AIGraph.AIG_GeomorphNodeVolume),
                  nameof(AIGraph.AIG_GeomorphNodeVolume.TryGetGeomorphVolume))]
    [HarmonyPostfix]
    private static void Postfix(eDimensionIndex dimensionIndex, Vector3 pos,
                                bool __result, bool __state, bool __runOriginal)
    {
        // Records only when this prefix let the original run, the original found nothing, and no
        // other prefix skipped it. A false result from the recorded-cell path is not a new
        // refusal.
        if (__state || __result || !__runOriginal)
            return;
        try
        {
            BorkenCells.Refused(dimensionIndex, pos);
        }
        catch (System.Exception ex)
        {
            Plugin.Logger.ErrorOnce("core-borken-cell-check-failed", $"Checking a Borken cell failed: {ex}");
        }
    }
}

internal static class BorkenCells
{
    /// <summary>
    /// Grid of each dimension that has a recorded cell, so AlreadyWritten can map positions without
    /// going through the current floor.
    /// </summary>
    private static readonly Dictionary<eDimensionIndex, LG_Grid> Grids = new();
    /// <summary>
    /// Cell pointers hold only for the current level, which is why Forget clears them.
    /// </summary>
    private static readonly HashSet<nint> Written = new();
    /// <summary>
    /// _live gates recording. It becomes true once the level has finished building and the patch is
    /// applied, whichever happens last.
    /// </summary>
    private static bool _live, _built;

    internal static void Start()
    {
        // With the setting off, nothing is subscribed or patched and the game logs as usual.
        if (!Settings.Bind("EvtaNix.ForgeCore", "Logs", "BorkenCellOnce", true,
            "Writes the game's \"Borken cell\" error once per grid cell and level instead of every frame while a player stands outside the rooms.").Value)
            return;

        // Clearing at build start as well as at cleanup drops old cell pointers before a new grid
        // exists.
        LevelAPI.OnBuildStart += Forget;
        LevelAPI.OnLevelCleanup += Forget;
        LevelAPI.OnBuildDone += () => { _built = true; _live = _hooked; };
        BepInEx.Logging.Logger.Listeners.Add(_watch);
        // Patching waits until a Borken cell line has been seen, so a session that never produces
        // one runs unpatched.
        Frame.OnUpdate("EvtaNix.ForgeCore", () =>
        {
            if (!_seen || _hooked)
                return;
            try
            {
                Patches.Ensure("Level.StackedVolumes", typeof(GeomorphVolumeLookupHook));
                _hooked = true;
                _live = _built;
            }
            catch (System.Exception ex)
            {
                // Marked hooked even on failure, so the patch is attempted only once.
                _hooked = true;
                Plugin.Logger.ErrorOnce("core-borken-cell-hook-failed", $"The Borken cell line stays every frame: {ex}");
            }
        });
    }

    /// <summary>
    /// volatile because the listener may run on whichever thread is logging, while the frame
    /// callback reads it.
    /// </summary>
    private static volatile bool _seen;
    private static bool _hooked;

    // One listener that never logs: its only job is to notice the first
    // Borken cell error, whoever the sender is.
    private sealed class BorkenWatch : BepInEx.Logging.ILogListener
    {
        public void LogEvent(object sender, BepInEx.Logging.LogEventArgs args)
        {
            if (!_seen && args.Data?.ToString().Contains("Borken cell") == true)
                _seen = true;
        }

        /// <summary>
        /// All levels, so the error line reaches LogEvent whatever level it is logged at.
        /// </summary>
        public BepInEx.Logging.LogLevel LogLevelFilter => BepInEx.Logging.LogLevel.All;

        public void Dispose()
        {
        }
    }

    private static readonly BorkenWatch _watch = new();

    private static void Forget()
    {
        _live = _built = false;
        Written.Clear();
        Grids.Clear();
    }

    // A roomless cell the game refused is remembered by its pointer for the
    // rest of the level, and later lookups in it are refused without the
    // game's line.
    internal static bool AlreadyWritten(eDimensionIndex dimension, Vector3 pos)
    {
        // An empty set means nothing was refused this level, so the common case returns without a
        // cell lookup.
        if (Written.Count == 0 || !Grids.TryGetValue(dimension, out LG_Grid grid))
            return false;
        LG_Cell cell = CellAt(grid, pos);
        // The cell must still be roomless now, not only when it was recorded.
        return cell != null && Written.Contains(cell.Pointer) && Roomless(cell);
    }

    internal static void Refused(eDimensionIndex dimension, Vector3 pos)
    {
        // Reads the grid from the current floor rather than the cache, then caches it for
        // AlreadyWritten.
        if (!_live || LevelGeneration.Builder.CurrentFloor is not LG_Floor floor ||
            !floor.GetDimension(dimension, out Dimension dim) || dim?.Grid is not LG_Grid grid)
            return;
        LG_Cell cell = CellAt(grid, pos);
        if (cell == null || !Roomless(cell))
            return;
        Written.Add(cell.Pointer);
        Grids[dimension] = grid;
    }

    private static LG_Cell CellAt(LG_Grid grid, Vector3 pos)
    {
        // Example with a cell size of 64: a local x of 100 gives (100 - 32) / 64 = 1.06, which
        // rounds to column 1, and 150 gives 1.84, which rounds to 2. So column k covers about 64k
        // to 64(k+1). z maps to the row the same way, and y is ignored.
        Vector3 local = pos - grid.m_gridPosition;
        float d = grid.m_cellDim, half = grid.m_cellDimHalf;
        return grid.GetCell(Mathf.RoundToInt((local.x - half) / d),
                            Mathf.RoundToInt((local.z - half) / d));
    }

    private static bool Roomless(LG_Cell cell) =>
        cell.m_grouping is not LG_Tile tile || tile.m_geoRoot == null;
}
