using System;
using GTFO.API;
using SNetwork;

namespace ForgeCore;

/// <summary>Feeds the game's own events and hooks into <see cref="GameEvents"/>.</summary>
internal static class GameEventSources
{
    /// <summary>What the game is doing, from the same switch the game changes it with.</summary>
    internal static eGameStateName State { get; private set; }

    internal static bool InLevel => State == eGameStateName.InLevel;

    /// <summary>The elevator has landed, or the level is running.</summary>
    internal static bool Landed => State is eGameStateName.StopElevatorRide or eGameStateName.InLevel;

    private static Il2CppSystem.Action _session;

    internal static void Start()
    {
        // These hooks are installed only when GameEvents first asks for them.
        GameEvents.NeedLanguage = () => Patches.Ensure("GameEvents.Language", typeof(LanguageHooks));
        GameEvents.NeedLocalPlayerDown = LocalPlayerDownHooks.Ensure;
        GameEvents.NeedExpeditionSelected = () => Patches.Ensure("GameEvents.ExpeditionSelected", typeof(ExpeditionSelectedHooks));

        // Subscribing before reading the current state means a change right after the read still
        // reaches StateChanged.
        EventAPI.OnGameStateChanged += StateChanged;
        State = GameStateManager.CurrentStateName;
        // The lobby flag is seeded from the state read at start, not from a change notice.
        GameEvents.SeedLobby(State == eGameStateName.Lobby);

        // Every session event that may change the host reads it again.
        _session = (Il2CppSystem.Action)(Action)ReadMaster;
        SNet_Events.OnMasterChanged += _session;
        SNet_Events.OnResetSessionEvent += _session;
        SNet_Events.OnPlayerJoin += _session;
        SNet_Events.OnPlayerLeave += _session;
        // Additions and removals go through Listed, which also handles bots, the local player and
        // null.
        GameHooks.SessionPlayerAdded.After((player, _) => Listed(player, added: true));
        GameHooks.SessionPlayerRemoved.After((player, _) => Listed(player, added: false));
        GameHooks.MasterFound.After((_, _) => ReadMaster());
        GameHooks.MasterMigrationFound.After((_, _) => GameEvents.NoteMasterMigrated());

        LevelAPI.OnLevelCleanup += () =>
        {
            Net.Node.NoteWorld(NetWorldReason.Cleanup);
            GameEvents.NoteLevelEnded();
        };
        EventAPI.OnCheckpointReached += GameEvents.NoteCheckpointReached;
        EventAPI.OnCheckpointReloaded += () =>
        {
            Net.Node.NoteWorld(NetWorldReason.Checkpoint);
            Checkpoint.NoteReloaded();
        };
    }

    /// <summary>
    /// A player is added to or removed from the session.
    /// </summary>
    private static void Listed(SNet_Player player, bool added)
    {
        // Every non-null player is noted to Players, bots and the local player included.
        if (player != null) Players.NoteSession(
            new SessionPlayer(player.Lookup, player.IsBot, player.IsLocal), added);
        // Null, bot and local players cause only a session re-read, never a per-player note.
        if (player == null || player.IsBot || player.IsLocal)
        {
            Net.Node.NoteSession();
            return;
        }
        if (added) Net.Node.NotePlayerAdded(player.Lookup);
        else Net.Node.NotePlayerRemoved(player.Lookup);
    }

    private static void StateChanged(eGameStateName oldState, eGameStateName newState)
    {
        State = newState;
        GameEvents.NoteLobby(newState == eGameStateName.Lobby);
        GameEvents.NoteState();
    }

    private static void ReadMaster()
    {
        // The session is noted before the host is read, so it is noted even when the read below
        // throws.
        Net.Node.NoteSession();
        try
        {
            // A missing local player or missing master is passed on as 0.
            var host = Session.NoteLocal(SNet.LocalPlayer?.Lookup ?? 0UL);
            GameEvents.NoteMaster(SNet.Master?.Lookup ?? 0UL, host, Net.Node.Settle);
        }
        catch (Exception error)
        {
            Plugin.Logger.ErrorOnce("core-reading-session-host-failed", "Reading the session host failed: " + error);
        }
    }
}

/// <summary>Tells <see cref="GameEvents"/> when the game's language is set.</summary>
internal static class LanguageHooks
{
    [HarmonyLib.HarmonyPatch(typeof(Localization.GameDataTextLocalizationService), nameof(
        Localization.GameDataTextLocalizationService.SetCurrentLanguage))]
    [HarmonyLib.HarmonyPostfix]
    private static void Set() => GameEvents.NoteLanguage();
}

/// <summary>Tells <see cref="GameEvents"/> which expedition was selected.</summary>
internal static class ExpeditionSelectedHooks
{
    /// <summary>The host's own selection.</summary>
    [HarmonyLib.HarmonyPatch(typeof(RundownManager), nameof(RundownManager.MasterSelectActiveExpedition))]
    [HarmonyLib.HarmonyPostfix, HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)]
    private static void Selected(eRundownKey __0, eRundownTier __1, int __2, uint __4)
    {
        // Only local rundowns pass the id from the fifth argument. Other rundown keys pass null.
        GameEvents.NoteExpeditionSelected(
            __0 != eRundownKey.Local ? default(uint?) : __4, (int)__1, __2);
    }

    /// <summary>A client's stored selection.</summary>
    [HarmonyLib.HarmonyPatch(typeof(RundownManager), nameof(RundownManager.SetActiveExpedition))]
    [HarmonyLib.HarmonyPostfix, HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)]
    private static void Stored(pActiveExpedition __0)
    {
        if (Session.IsHost) return;    // the Selected ride already named this one
        GameEvents.NoteExpeditionSelected(
            __0.rundownType != eRundownKey.Local ? default(uint?) : Globals.Global.RundownIdToLoad, (int)__0.tier, __0.expeditionIndex);
    }
}

/// <summary>Hooks the local player's death once, for whoever has asked.</summary>
internal static class LocalPlayerDownHooks
{
    private static bool _on;

    internal static void Ensure()
    {
        // Repeated calls are no-ops, so the death hook is added once however many callers ask.
        if (_on) return;
        _on = true;
        GameHooks.LocalPlayerDied.After((_, _) => GameEvents.NoteLocalPlayerDown());
    }
}
