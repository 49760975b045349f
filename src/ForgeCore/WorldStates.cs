using System.Collections.Generic;
using ChainedPuzzles;
using LevelGeneration;
using Player;
using SNetwork;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using AIGraph;

namespace ForgeCore;

/// <summary>
/// Setters that put level objects (doors, bulkheads, scan puzzles, zone lights, fog, pickups,
/// HSU, portals, terminals) back into a saved state through the game's own state-change
/// handlers, optionally instantly, and readers for the replicated values a save records.
/// </summary>
public static class WorldStates
{
    /// <summary>The fog id used for a cleared fog.</summary>
    public const uint NoFogId = 21;

    // Empty operands for the scan sync call, created once and reused.
    private static Il2CppSystem.Collections.Generic.List<Player.PlayerAgent> NoPlayers;
    /// <summary>
    /// Zero length marks no items; shared between both Scan overloads.
    /// </summary>
    private static Il2CppStructArray<bool> NoItems;

    /// <summary>Makes every animator under the root always animate; an instant change also
    /// advances active animators far enough to reach their end state.</summary>
    private static void Settle(GameObject root, bool instant)
    {
        // The true argument includes inactive children, so animators that turn on later also get
        // the culling mode.
        foreach (var animator in root.GetComponentsInChildren<Animator>(true))
        {
            // Culled animators would not update while off screen and could stay short of their
            // restored pose.
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            // A large dt collapses the transition to its end.
            if (instant && animator.isActiveAndEnabled)
                animator.Update(10f);
        }
    }

    /// <summary>Security door restore.</summary>
    public static void Door(LG_SecurityDoor door, eDoorStatus status, bool instant)
    {
        // Door state goes in before settling so the animators advance toward the new state, not
        // the old one.
        door.OnSyncDoorStatusChange(DoorState(status, instant), instant);
        Settle(door.gameObject, instant);
    }

    /// <summary>Weak door restore. A destroyed door is always applied instantly; when the change
    /// is not instant, the destruction itself is replayed first.</summary>
    public static void Door(LG_WeakDoor door, eDoorStatus status, bool instant)
    {
        // Destroyed forces instant: a destroyed door has no open animation worth playing.
        bool destroyed = status == eDoorStatus.Destroyed;
        // Replaying destruction first gives effects when not instant; full health as damage
        // ensures it counts as destroyed.
        if (destroyed && !instant)
            door.OnSyncDoorGotDestroyed(door.m_healthMax, false, false, null);
        door.OnSyncDoorStateChange(DoorState(status, instant || destroyed), instant || destroyed);
        Settle(door.gameObject, instant || destroyed);
    }

    /// <summary>Generator restore: the change is applied from the opposite power state so the
    /// game always sees a transition into the requested one.</summary>
    public static void Generator(
        LG_PowerGenerator_Core generator, ePowerGeneratorStatus status, bool instant)
    {
        // The previous state is made up and always differs from the target, since a handler given
        // equal states may treat the call as no change.
        var phantom = new pPowerGeneratorState
        {
            status = status == ePowerGeneratorStatus.Powered
                ? ePowerGeneratorStatus.UnPowered
                : ePowerGeneratorStatus.Powered,
        };
        // E.g. a request for Powered is applied as UnPowered to Powered.
        generator.OnStateChange(phantom, new pPowerGeneratorState { status = status }, instant);
    }

    /// <summary>Pickup restore. An optional place moves the item there as dropped on the floor,
    /// and takes the course node found at that position when there is one.</summary>
    public static void Item(LG_PickupItem_Sync item, ePickupItemStatus status, bool instant,
        UnityEngine.Vector3? place = null)
    {
        // Read twice: this copy is edited into the target, and a fresh read at the call gives the
        // unedited previous state.
        var state = item.GetCurrentState();
        state.status = status;
        if (place is { } at)
        {
            // The placement is a struct copy, so it must be written back to state after editing.
            var placement = state.placement;
            placement.position = at;
            placement.droppedOnFloor = true;
            // A position with no course node within the search range keeps the old node.
            if (Level.CourseNodeAt(at, 1f, out var courseNode, out _) && courseNode != null)
            {
                var node = new pCourseNode();
                node.Set(courseNode);
                placement.node = node;
            }
            state.placement = placement;
        }
        item.OnStateChange(item.GetCurrentState(), state, instant);
    }

    /// <summary>Sets the fog locally. Returns false while there is no environment manager.</summary>
    public static bool Fog(uint fogId)
    {
        // Before a level loads there is no manager, and the static setter would have nothing to
        // act on.
        if (EnvironmentStateManager.Current == null)
            return false;
        EnvironmentStateManager.SetFogSettingsLocal(fogId);
        return true;
    }

    /// <summary>Clears the fog with the game's own ID.</summary>
    public static bool ClearFog() => Fog(NoFogId);

    /// <summary>The current fog of the main dimension.</summary>
    public static uint CurrentFog()
        => EnvironmentStateManager.GetCurrentFogID(eDimensionIndex.Reality);

    /// <summary>Applies the given zone light modes through one light update. The replicated
    /// buffers are overwritten only for the update and restored afterwards. Returns false when
    /// there is no environment state yet.</summary>
    public static bool ZoneLights(byte[][][] modes, bool instant)
    {
        var manager = EnvironmentStateManager.Current;
        if (manager == null)
            return false;
        // The replicator may not exist yet early in level setup.
        if (manager.m_stateReplicator == null)
            return false;
        var state = manager.m_stateReplicator.State;
        var dimensions = state.DimensionLightState;
        if (dimensions == null)
            return false;
        // Originals are copied to managed arrays before overwriting, because the native buffers
        // are edited in place.
        var copies = new List<(Il2CppStructArray<byte> Source, byte[] Original)>();
        // Extra dimensions, layers or zones on either side are skipped, so a save from a
        // differently sized level applies only the overlap.
        for (int dimension = 0; dimension < dimensions.Length && dimension < modes.Length; dimension++)
        {
            var layers = dimensions[dimension].LayerLightState;
            if (layers == null)
                continue;
            for (int layer = 0; layer < layers.Length && layer < modes[dimension].Length; layer++)
            {
                var source = layers[layer].ZoneLightsState;
                if (source == null)
                    continue;
                copies.Add((source, Il2CppArrays.ToManaged(source)));
                for (int index = 0; index < source.Length && index < modes[dimension][layer].Length; index++)
                    source[index] = modes[dimension][layer][index];
            }
        }
        // Restoring in finally keeps the replicated state unchanged even if the light update
        // throws, so a later sync does not send the saved modes.
        try
        {
            EnvironmentStateManager.UpdateAllLightModes(state, instant);
        }
        finally
        {
            foreach (var (source, original) in copies)
                for (int index = 0; index < original.Length; index++)
                    source[index] = original[index];
        }
        return true;
    }

    /// <summary>Re-applies the level's environment settings instantly.</summary>
    public static void LevelFog()
    {
        if (EnvironmentStateManager.Current != null)
            EnvironmentStateManager.InstantUpdateEnvironmentSettings();
    }

    /// <summary>Chained puzzle restore. An instant change to any state but running also stops
    /// the puzzle's sound.</summary>
    public static void Puzzle(ChainedPuzzleInstance puzzle, eChainedPuzzleStatus status, bool instant)
    {
        // Previous and next state are the same value, so the change is applied from the requested
        // state itself.
        var state = new pChainedPuzzleState { status = status, isActive = status == eChainedPuzzleStatus.Running, isSolved = status == eChainedPuzzleStatus.Solved };
        puzzle.OnStateChange(state, state, instant);
        // A running puzzle keeps its sound; stopped states otherwise could keep looping after an
        // instant jump.
        if (instant && status != eChainedPuzzleStatus.Running)
            Silence(puzzle.m_sound);
    }

    /// <summary>Stops a sound player, if any.</summary>
    private static void Silence(CellSoundPlayer sound) => sound?.Stop();

    /// <summary>Bioscan restore with no players inside and none needed.</summary>
    public static void Scan(CP_Bioscan_Core scan, eBioscanStatus status, float progress,
        bool instant)
        => scan.OnSyncStateChange(status, progress,
            NoPlayers ??= new Il2CppSystem.Collections.Generic.List<Player.PlayerAgent>(), 0,
            NoItems ??= new Il2CppStructArray<bool>(0), instant);

    /// <summary>Bioscan restore with the players inside and the count needed. An instant
    /// change to waiting or scanning also shows the path fully drawn, and one to any state but
    /// scanning stops the scan's sound.</summary>
    public static void Scan(CP_Bioscan_Core scan, eBioscanStatus status, float progress,
        Il2CppSystem.Collections.Generic.List<Player.PlayerAgent> inside, int needed, bool instant)
    {
        scan.OnSyncStateChange(status, progress, inside, needed,
            NoItems ??= new Il2CppStructArray<bool>(0), instant);
        // Waiting and scanning show the path, so an instant jump must draw it fully, since no
        // reveal animation will run.
        if (instant && status is eBioscanStatus.Waiting or eBioscanStatus.Scanning)
            PathDrawn(scan.m_spline);
        if (instant && status != eBioscanStatus.Scanning)
            Silence(scan.m_sound);
    }

    /// <summary>Cluster restore through its own sync, with its done callback suppressed for the
    /// call. Returns false when the cluster lacks its sync, spline or child cores.</summary>
    public static bool Cluster(CP_Cluster_Core cluster, eClusterStatus status, float progress, bool instant)
    {
        // The sync call uses all three members, so a cluster missing any is left unchanged.
        if (cluster.m_sync == null || cluster.m_spline == null || cluster.m_childCores == null)
            return false;
        // The done callback is swapped out so restoring a finished cluster does not fire
        // completion logic again; finally puts it back even on throw.
        var callback = cluster.OnPuzzleDone;
        cluster.OnPuzzleDone = NoPuzzleDone;
        try
        {
            cluster.OnSyncStateChange(status, progress, instant);
        }
        finally
        {
            cluster.OnPuzzleDone = callback;
        }
        // Only a finished cluster shows its path fully drawn.
        if (instant && status == eClusterStatus.FinishedAndReady)
            PathDrawn(cluster.m_spline);
        return true;
    }

    /// <summary>Shows a holopath spline fully drawn.</summary>
    private static void PathDrawn(iChainedPuzzleHolopathSpline spline)
    {
        if (spline?.TryCast<CP_Holopath_Spline>() is { } holopath)
        {
            // Hidden first so the full reveal below restarts from a known state.
            holopath.SetVisible(false);
            HolopathReveal(holopath, true);
        }
    }

    /// <summary>Weak lock restore.</summary>
    public static void WeakLock(
        LG_WeakLock weakLock, eWeakLockStatus status, bool open, bool instant)
        => weakLock.OnSyncStatusChanged(status, open, instant);

    /// <summary>Disinfection station restore.</summary>
    public static void Disinfection(LG_DisinfectionStation station,
        eDisinfectionStationStatus oldStatus, eDisinfectionStationStatus newStatus)
        => station.SyncStatusChanged(oldStatus, newStatus);

    /// <summary>Resource container restore, applied from a differing previous state, then its
    /// animators are settled.</summary>
    public static void Container(LG_ResourceContainer_Sync container,
        eResourceContainerStatus status, bool instant)
    {
        // As with generators, the made-up previous state always differs from the target: Open is
        // applied from ClosingForever, any other from Open.
        var phantom = new pResourceContainerItemState { status = status == eResourceContainerStatus.Open ? eResourceContainerStatus.ClosingForever : eResourceContainerStatus.Open };
        container.OnStateChange(phantom, new pResourceContainerItemState { status = status }, instant);
        Settle(container.gameObject, instant);
    }

    /// <summary>Reactor restore, applied from a differing idle state, like Generator.</summary>
    public static void Reactor(LG_WardenObjective_Reactor reactor, eReactorStatus status,
        float progress, bool instant)
    {
        // An Active_Idle target comes from Inactive_Idle, any other from Active_Idle, so the
        // handler always sees a change.
        var phantom = new pReactorState
        {
            status = status == eReactorStatus.Active_Idle ? eReactorStatus.Inactive_Idle : eReactorStatus.Active_Idle,
        };
        reactor.OnStateChange(phantom, new pReactorState
        {
            status = status,
            stateProgress = progress,
        }, instant);
    }

    /// <summary>Terminal state restore. Only the first three states are applied; others return
    /// false.</summary>
    public static bool TerminalState(LG_ComputerTerminal terminal, TERM_State state,
        PlayerAgent user)
    {
        // Other terminal states are not applied and are reported with false.
        if (state is not (TERM_State.Inactive or TERM_State.Active or TERM_State.Error))
            return false;
        terminal.SyncChangeState(state, user);
        return true;
    }

    /// <summary>Adds a terminal line, with an optional line type and wait.</summary>
    public static void TerminalPrint(LG_ComputerTerminal terminal,
        TerminalLineType? type, string line, float wait)
    {
        // Without a line type the plain overload is used, and the wait is ignored.
        if (type is { } mode)
            terminal.m_command.AddOutput(mode, line, wait);
        else
            terminal.m_command.AddOutput(line, false);
    }

    /// <summary>Sets the typed line: through the terminal's sync entry when sound is wanted,
    /// otherwise by writing the current line and refreshing the screen.</summary>
    public static void TerminalTyping(LG_ComputerTerminal terminal, string typed, bool sound)
    {
        if (sound)
            terminal.SyncIncomingTerminalString(typed);
        else
        {
            terminal.m_currentLine = typed;
            terminal.m_command.UpdateTerminalScreen(typed);
        }
    }

    /// <summary>Replaces the terminal's screen buffer with the given lines, broken the way the
    /// terminal breaks them and trimmed to its maximum line count, then sets the typed line.</summary>
    public static void TerminalScreen(
        LG_ComputerTerminal terminal, IReadOnlyList<string> lines, string typed)
    {
        var command = terminal.m_command;
        // Clearing the queue too stops pending output from being printed over the restored screen.
        command.ClearOutputQueueAndScreenBuffer();
        var buffer = command.m_screenBuffer;
        foreach (var line in lines)
            foreach (var part in command.GetLinebreakedLines(line, 0, false))
                buffer.Add(part.Text);
        var maxLines = command.m_maxLines;
        // The oldest lines go first; e.g. 120 lines with a maximum of 100 drop the first 20. A
        // maximum of zero or less keeps all.
        if (maxLines > 0 && buffer.Count > maxLines)
            buffer.RemoveRange(0, buffer.Count - maxLines);
        terminal.m_currentLine = typed;
        command.UpdateTerminalScreen(typed);
    }

    /// <summary>Copies the terminal's screen buffer lines into the given list.</summary>
    public static void TerminalLines(LG_ComputerTerminal terminal, List<string> into)
    {
        var buffer = terminal.m_command.m_screenBuffer;
        for (int i = 0; i < buffer.Count; i++)
            into.Add(buffer[i]);
    }

    /// <summary>Bulkhead controller restore from its replicated state with a new status.</summary>
    public static bool Bulkhead(LG_BulkheadDoorController_Core core, byte status, bool instant)
    {
        if (core.m_stateReplicator == null)
            return false;
        var state = core.m_stateReplicator.State;
        // The replicated state is a struct, so target is a copy and editing it leaves the previous
        // state intact.
        var target = state;
        target.status = (eBulkheadDCStatus)status;
        core.OnStateChange(state, target, instant);
        return true;
    }

    /// <summary>Bulkhead status byte for the save snapshot.</summary>
    public static bool BulkheadStatus(LG_BulkheadDoorController_Core core, out byte status)
    {
        // Outputs are zeroed first so callers get defined values when false is returned.
        status = 0;
        if (core.m_stateReplicator == null)
            return false;
        status = (byte)core.m_stateReplicator.State.status;
        return true;
    }

    /// <summary>HSU activator restore from its replicated state with a new status and
    /// sequence flag.</summary>
    public static bool Hsu(LG_HSUActivator_Core core, byte status, bool sequenceIncomplete, bool instant)
    {
        if (core.m_stateReplicator == null)
            return false;
        var state = core.m_stateReplicator.State;
        var target = state;
        target.status = (eHSUActivatorStatus)status;
        target.isSequenceIncomplete = sequenceIncomplete;
        core.OnStateChange(state, target, instant);
        return true;
    }

    /// <summary>HSU activator status and sequence flag for the save snapshot.</summary>
    public static bool HsuStatus(LG_HSUActivator_Core core, out byte status, out bool sequenceIncomplete)
    {
        status = 0;
        sequenceIncomplete = false;
        if (core.m_stateReplicator == null)
            return false;
        var state = core.m_stateReplicator.State;
        status = (byte)state.status;
        sequenceIncomplete = state.isSequenceIncomplete;
        return true;
    }

    /// <summary>Dimension portal restore from its replicated state with a new status, closed
    /// flag and sequence flag.</summary>
    public static bool Portal(LG_DimensionPortal portal, byte status, bool closed,
        bool sequenceIncomplete, bool instant)
    {
        if (portal.m_stateReplicator == null)
            return false;
        var state = portal.m_stateReplicator.State;
        var target = state;
        target.status = (eDimensionPortalStatus)status;
        target.isClosed = closed;
        target.isSequenceIncomplete = sequenceIncomplete;
        portal.OnStateChange(state, target, instant);
        return true;
    }

    /// <summary>Dimension portal state for the save snapshot.</summary>
    public static bool PortalStatus(LG_DimensionPortal portal,
        out byte status, out bool closed, out bool sequenceIncomplete)
    {
        status = 0;
        closed = sequenceIncomplete = false;
        if (portal.m_stateReplicator == null)
            return false;
        var state = portal.m_stateReplicator.State;
        status = (byte)state.status;
        closed = state.isClosed;
        sequenceIncomplete = state.isSequenceIncomplete;
        return true;
    }

    /// <summary>Power generator cluster restore from its replicated state with a new fog
    /// step.</summary>
    public static bool GeneratorCluster(
        LG_PowerGeneratorCluster cluster, int fogStep, bool instant)
    {
        if (cluster.m_stateReplicator == null)
            return false;
        var state = cluster.m_stateReplicator.State;
        var target = state;
        target.currentFogStepIndex = fogStep;
        cluster.OnStateChange(state, target, instant);
        return true;
    }

    /// <summary>Power generator cluster fog step for the save snapshot.</summary>
    public static bool GeneratorClusterStep(LG_PowerGeneratorCluster cluster, out int fogStep)
    {
        fogStep = 0;
        if (cluster.m_stateReplicator == null)
            return false;
        fogStep = cluster.m_stateReplicator.State.currentFogStepIndex;
        return true;
    }

    /// <summary>Fog turbine restore from its replicated state with a new status, owner and
    /// position.</summary>
    public static bool FogTurbine(HeavyFogRepellerGlobalState turbine,
        byte status, byte owner, Vector3 at, bool instant)
    {
        if (turbine.m_stateReplicator == null)
            return false;
        var state = turbine.m_stateReplicator.State;
        var target = state;
        target.status = status;
        target.owner = (eCarryItemWithGlobalStateOwner)owner;
        target.staticPosition = at;
        turbine.OnStateChange(state, target, instant);
        return true;
    }

    /// <summary>Fog turbine status, owner and position for the save snapshot.</summary>
    public static bool FogTurbineState(HeavyFogRepellerGlobalState turbine,
        out byte status, out byte owner, out Vector3 at)
    {
        // Owner is set to zero and the same zero is stored in status, so both are defined before
        // any early return.
        status = (byte)(owner = 0);
        at = default;
        if (turbine.m_stateReplicator == null)
            return false;
        var state = turbine.m_stateReplicator.State;
        status = state.status;
        owner = (byte)state.owner;
        at = state.staticPosition;
        return true;
    }

    /// <summary>Movable scan restore from its replicated state with a new position along its
    /// path and paused flag.</summary>
    public static bool ScanMove(CP_BasicMovable movable, float lerp, bool paused, bool instant)
    {
        // Lerp is the position along the path; other replicated fields keep their current values.
        if (movable.m_stateReplicator == null)
            return false;
        var state = movable.m_stateReplicator.State;
        var target = state;
        target.lerp = lerp;
        target.paused = paused;
        movable.OnStateChange(state, target, instant);
        return true;
    }

    /// <summary>Movable scan position and paused flag for the save snapshot.</summary>
    public static bool ScanMoveState(CP_BasicMovable movable, out float lerp, out bool paused)
    {
        lerp = 0f;
        paused = false;
        if (movable.m_stateReplicator == null)
            return false;
        var state = movable.m_stateReplicator.State;
        lerp = state.lerp;
        paused = state.paused;
        return true;
    }

    /// <summary>Shows a holopath spline fully drawn when instant, otherwise starts its reveal
    /// from the beginning.</summary>
    public static void HolopathReveal(CP_Holopath_Spline spline, bool instant)
    {
        if (instant)
        {
            spline.SetVisible(true);
            spline.SetSplineProgress(1f);
        }
        else
        {
            // A non-instant reveal starts from zero, so any earlier progress is lost.
            spline.Reveal(0f);
        }
    }

    /// <summary>
    /// Each action is taken only when the spitter is not already in that state, so repeated
    /// restores do not glue or explode twice.
    /// </summary>
    public static void Spitter(InfectionSpitter spitter, bool glued)
    {
        if (glued)
        {
            if (!spitter.m_isGlued)
                spitter.DoGetGlued();
        }
        else if (!spitter.m_isExploding)
            spitter.DoExplode();
    }

    private static pDoorState DoorState(eDoorStatus status, bool instant)
    {
        // A destroyed or fatally opened door counts as having been opened.
        bool hasBeenOpenedDuringGame = status is eDoorStatus.Open or eDoorStatus.Destroyed or eDoorStatus.FatalOpen;
        return new pDoorState
        {
            status = status,
            animProgress = hasBeenOpenedDuringGame && (instant || status == eDoorStatus.Destroyed) ? 1f : 0f,
            hasBeenOpenedDuringGame = hasBeenOpenedDuringGame,
        };
    }

    /// <summary>
    /// Created once so the same delegate is reused; the argument is ignored.
    /// </summary>
    private static readonly Il2CppSystem.Action<int> NoPuzzleDone = new System.Action<int>(_ => { });
}
