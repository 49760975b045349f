using System;
using System.Collections.Generic;
using DropServer;

namespace ForgeCore;

/// <summary>
/// Hands a rundown's local progress to the game's own progress handling, for rundowns a mod
/// supplies; the answer is built from the progress recorded on this client.
/// </summary>
public static class Progression
{
    // The manager that asked and the question still open.
    private static RundownManager _asker;
    /// <summary>
    /// Only one question is held. A newer request overwrites one not yet delivered, so only the
    /// latest key is answered.
    /// </summary>
    private static string _pending;
    private static uint _pendingId;
    private static bool _pendingCurrent;
    /// <summary>
    /// Keeps Deliver from being registered with Frame more than once.
    /// </summary>
    private static bool _pumping;

    /// <summary>
    /// Whether a mod supplies <paramref name="rundownId"/>.
    /// </summary>
    internal static bool IsCustom(uint rundownId) => Overridden.Contains(rundownId);

    // Which rundowns a mod supplies; only these are recorded and answered.
    private static readonly HashSet<uint> Overridden = new();

    /// <summary>
    /// The progress recorded on this client for an expedition of a rundown.
    /// </summary>
    /// <param name="rundownId">The rundown, identified by its <c>RundownDataBlock</c> id.</param>
    /// <param name="tier">The expedition's tier.</param>
    /// <param name="index">The expedition's index within the tier.</param>
    public static ExpeditionProgress Get(uint rundownId, int tier, int index) =>
        ProgressionBook.Get(rundownId, RundownManager.GetRundownProgressionExpeditionKey((eRundownTier)tier, index));
    /// <summary>
    /// Puts a rundown back to having never been cleared.
    /// </summary>
    public static void Reset(uint rundownId)
    {
        ProgressionBook.Reset(rundownId);
        RundownManager.Current?.RequestRundownProgressionUpdate();
    }
    /// <summary>
    /// Records that a mod supplies <paramref name="rundownId"/>, so its progress is recorded
    /// and answered locally.
    /// </summary>
    public static void SuppliedByMod(uint rundownId) => Overridden.Add(rundownId);

    /// <summary>
    /// Raised after a clear of a supplied rundown, once the book has recorded it.
    /// </summary>
    public static event System.Action<ExpeditionClear> Cleared;

    internal static void Start()
    {
        Patches.Ensure("Progression", typeof(ProgressionHook));
        GameHooks.ExpeditionEnded.After(Ended);
    }

    private static void Ended(ExpeditionEndState end, bool ran)
    {
        // Only an expedition that ran and ended in success is booked.
        if (!ran || end != ExpeditionEndState.Success)
        {
            return;
        }
        // Only a rundown some mod supplies is booked.
        if (!RundownManager.TryGetIdFromLocalRundownKey(RundownManager.ActiveRundownKey, out var rundownId)
            || rundownId == 0 || !IsCustom(rundownId))
        {
            return;
        }
        var expedition = RundownManager.ActiveExpedition;
        // Expeditions marked as excluded from progression are never recorded.
        if (expedition == null || expedition.ExcludeFromProgression)
        {
            return;
        }
        var active = RundownManager.GetActiveExpeditionData();
        var objectives = WardenObjectiveManager.CurrentState;
        // A layer counts only when the expedition has it and its objective ended in success.
        var second = RundownManager.HasSecondaryLayer(expedition)
            && objectives.second_status == eWardenObjectiveStatus.WardenObjective_Success;
        var third = RundownManager.HasThirdLayer(expedition)
            && objectives.third_status == eWardenObjectiveStatus.WardenObjective_Success;
        // With all the expedition's layers.
        var allClear = RundownManager.HasAllCompletetionPossibility(expedition) && (second || !RundownManager.HasSecondaryLayer(expedition)) && (third || !RundownManager.HasThirdLayer(expedition));
        // The last flag can be true only together with all-clear.
        var clear = new ExpeditionClear(rundownId, (int)active.tier, active.expeditionIndex,
            true, second, third, allClear, allClear && NoBoosterNoCheckpoint());
        // Recorded before Cleared is raised, so handlers already see this clear in the book. A
        // rundown with no data block is recorded with an empty name.
        ProgressionBook.Record(clear, RundownManager.GetRundownProgressionExpeditionKey(active.tier, active.expeditionIndex),
            GameData.RundownDataBlock.GetBlock(rundownId)?.name ?? "");
        // A failing handler is logged and does not undo the recorded clear.
        try
        {
            Cleared?.Invoke(clear);
        }
        catch (Exception e)
        {
            Plugin.Logger.ErrorOnce("core-progression-cleared-handler-failed",
                "A Progression.Cleared handler failed: " + e);
        }
    }
    // No checkpoint was used, and no player had a booster implant.
    private static bool NoBoosterNoCheckpoint()
    {
        // Any checkpoint use rules out the no-booster, no-checkpoint clear.
        if (CheckpointManager.CheckpointUsage != CheckpointManager.CheckpointUsageType.NoCheckpoint)
        {
            return false;
        }
        var manager = BoosterImplants.BoosterImplantManager.Current;
        // With no booster manager or player list, no boosters are counted.
        if (manager?.m_boosterPlayers == null)
        {
            return true;
        }
        foreach (var player in manager.m_boosterPlayers)
        {
            if (player?.BoosterImplantDatas == null)
            {
                continue;
            }
            foreach (var booster in player.BoosterImplantDatas)
            {
                // Any nonzero BoosterImplantID counts as a booster worn.
                if (booster.BoosterImplantID != 0)
                {
                    return false;
                }
            }
        }
        return true;
    }

    // Queues the local answer for a supplied rundown; false lets the game ask its drop server.
    internal static bool Request(RundownManager manager, string rundownKey, bool updateCurrentRundown)
    {
        // An unsupplied or unreadable key also drops any answer still queued, and the game asks
        // its drop server.
        if (rundownKey == null || !RundownManager.TryGetIdFromLocalRundownKey(rundownKey, out var rundownId) || rundownId == 0 || !IsCustom(rundownId))
        {
            _pending = null;
            return false;
        }
        _asker = manager;
        _pending = rundownKey;
        _pendingId = rundownId;
        _pendingCurrent = updateCurrentRundown;
        if (!_pumping)
        {
            _pumping = true;
            // The answer is handed over on a later frame, not inside the game's own call.
            Frame.OnUpdate("EvtaNix.ForgeCore", Deliver);
        }
        return true;
    }

    // Runs on each frame once started: hands a pending answer to the manager that asked.
    private static void Deliver()
    {
        if (_pending == null)
        {
            return;
        }
        var key = _pending;
        // Cleared before answering, so an answer that throws is not retried every frame.
        _pending = null;
        try
        {
            Answer(_asker, key, _pendingId, _pendingCurrent);
        }
        catch (Exception e)
        {
            Plugin.Logger.ErrorOnce("core-progression-supply-failed",
                "Local progress could not be handed to the game; the Rundown shows no progress: " + e);
        }
    }

    private static void Answer(RundownManager manager, string rundownKey, uint rundownId, bool updateCurrentRundown)
    {
        var progression = new RundownProgression { Expeditions = new() };
        foreach (var (key, counts) in ProgressionBook.Expeditions(rundownId))
        {
            // One completion per recorded main clear, with the layers and all-clear it had.
            for (var n = 0; n < counts.main; n++)
            {
                var mask = ExpeditionLayerMask.Main
                    | (n < counts.secondary ? ExpeditionLayerMask.Secondary : 0)
                    | (n < counts.third ? ExpeditionLayerMask.Third : 0);
                progression.UpdateExpeditionCompletion(key, mask, n < counts.allClear);
            }
        }
        var reply = new DropServerManager.RundownProgressionResponse
        {
            rundownName = rundownKey,
            rundownProgression = progression,
            updateCurrentRundown = updateCurrentRundown
        };
        // The reply goes to the manager that asked, in the shape of a drop-server progression
        // response.
        manager.SetPlayerRundownProgression(reply);
    }
}
