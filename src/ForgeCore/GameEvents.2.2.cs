/*
 * Feeds the game's state, session, level and checkpoint events into GameEvents, Net, Players,
 * Session and Checkpoint. Start subscribes most sources at once. For the language,
 * local-player-down and expedition-selected events it only gives GameEvents callbacks, and those
 * callbacks install the patches when something first needs them. Master changes, session resets,
 * joins and leaves all arrive at ReadMaster, which refreshes Net and then the local and master
 * lookups. Session list changes go through Listed, which updates Players and then Net.
 */
using System;
using Globals;
using GTFO.API;
using HarmonyLib;
using SNetwork;

namespace ForgeCore;

/// <summary>Event sources installed behind their first subscriber.</summary>
internal static class GameEventSources
{
    // One copy, subscribed to every session event below.
    private static Il2CppSystem.Action? _session;

    /// <summary>
    /// There is no guard here, so a second call would subscribe every handler again and each event
    /// would be reported twice.
    /// </summary>
    internal static void Start()
    {
        GameEvents.NeedLanguage = () => Patches.Ensure("GameEvents.Language", typeof(LanguageHooks));
        GameEvents.NeedLocalPlayerDown = LocalPlayerDownHooks.Ensure;
        GameEvents.NeedExpeditionSelected = () => Patches.Ensure("GameEvents.ExpeditionSelected", typeof(ExpeditionSelectedHooks));

        EventAPI.OnGameStateChanged += StateChanged;
        // This seeds the lobby flag from the current state, because StateChanged only reports
        // later transitions.
        GameEvents.SeedLobby(GameStateManager.CurrentStateName == eGameStateName.Lobby);

        // One converted delegate is reused for all four session events and is kept in a field so
        // that it stays referenced.
        _session = (Il2CppSystem.Action)(Action)ReadMaster;
        SNet_Events.OnMasterChanged += _session;
        SNet_Events.OnResetSessionEvent += _session;
        SNet_Events.OnPlayerJoin += _session;
        SNet_Events.OnPlayerLeave += _session;
        // The session hooks pass a player and a flag. The flag is ignored, and only the direction,
        // added or removed, is passed on.
        GameHooks.SessionPlayerAdded.After((SNet_Player player, bool _) => Listed(player, added: true));
        GameHooks.SessionPlayerRemoved.After((SNet_Player player, bool _) => Listed(player, added: false));
        GameHooks.MasterFound.After((SNet_SyncManager _, bool _) => ReadMaster());
        GameHooks.MasterMigrationFound.After((SNet_SyncManager _, bool _) => GameEvents.NoteMasterMigrated());

        LevelAPI.OnLevelCleanup += GameEvents.NoteLevelEnded;
        EventAPI.OnCheckpointReached += GameEvents.NoteCheckpointReached;
        EventAPI.OnCheckpointReloaded += Checkpoint.NoteReloaded;
    }

    /// <summary>
    /// Example: a remote human joining calls Players.NoteSession with added set to true and then
    /// Net.NotePlayerAdded with the player's lookup. A bot, the local player or a null player only
    /// triggers a full Net.NoteSession refresh.
    /// </summary>
    private static void Listed(SNet_Player player, bool added)
    {
        if (player != null)
            Players.NoteSession(new SessionPlayer(player.Lookup, player.IsBot, player.IsLocal), added);

        if (player == null || player.IsBot || player.IsLocal) Net.NoteSession();
        else if (added) Net.NotePlayerAdded(player.Lookup); else Net.NotePlayerRemoved(player.Lookup);
    }

    private static void StateChanged(eGameStateName oldState, eGameStateName newState)
    {
        GameEvents.NoteLobby(newState == eGameStateName.Lobby);
        GameEvents.NoteState();
    }

    private static void ReadMaster()
    {
        Net.NoteSession();
        try
        {
            // A missing local player or master reads as lookup 0. Any exception is logged so that
            // it does not escape into the game's event dispatch.
            bool isHost = Session.NoteLocal(SNet.LocalPlayer?.Lookup ?? 0UL);
            GameEvents.NoteMaster(SNet.Master?.Lookup ?? 0UL, isHost);
        }
        catch (Exception exception)
        {
            Plugin.Logger.ErrorOnce("core-reading-session-host-failed", $"Reading the session host failed: {exception}");
        }
    }
}

/// <summary>Wires the language event to the game's set-language call.</summary>
internal static class LanguageHooks
{
    [HarmonyPatch(typeof(Localization.GameDataTextLocalizationService), nameof(Localization.GameDataTextLocalizationService.SetCurrentLanguage))]
    [HarmonyPostfix]
    private static void Set() => GameEvents.NoteLanguage();
}

/// <summary>The expedition selection paths through the rundown manager.</summary>
internal static class ExpeditionSelectedHooks
{
    /// <summary>
    /// Only the tutorial rundown passes the fifth argument as an id; every other rundown passes
    /// null. The tier is passed as an int, and the expedition index is passed unchanged.
    /// </summary>
    [HarmonyPatch(typeof(RundownManager), nameof(RundownManager.MasterSelectActiveExpedition))]
    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    private static void Selected(eRundownKey __0, eRundownTier __1, int __2, uint __4) =>
        GameEvents.NoteExpeditionSelected(__0 == eRundownKey.Tutorial ? __4 : null, (int)__1, __2);

    [HarmonyPatch(typeof(RundownManager), nameof(RundownManager.SetActiveExpedition))]
    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    private static void Stored(pActiveExpedition __0)
    {
        // On the host this returns early, so Selected is the host's only report. Clients report
        // from the stored expedition and take the tutorial id from Global.RundownIdToLoad.
        if (Session.IsHost) return;
        GameEvents.NoteExpeditionSelected(__0.rundownType == eRundownKey.Tutorial ? Global.RundownIdToLoad : null,
            (int)__0.tier, __0.expeditionIndex);
    }
}

/// <summary>The local player's down edge, by wiring the local-died hook.</summary>
internal static class LocalPlayerDownHooks
{
    /// <summary>
    /// The flag is set before the hook is added, so repeated Ensure calls add nothing.
    /// </summary>
    private static bool _on;

    internal static void Ensure()
    {
        if (_on) return;
        _on = true;
        GameHooks.LocalPlayerDied.After((Dam_PlayerDamageLocal _, bool _) => GameEvents.NoteLocalPlayerDown());
    }
}
