/*
 * Runs a state machine that drops this machine alone into an expedition and later brings it back
 * out. Start, Rejoin or Leave sets it off, and each call to Tick moves it on. From the main menu
 * it presses through the intro and start pages, creates a hosted session, selects the expedition,
 * arranges player slots for the requested bots, applies and rereads any fixed seeds, readies up
 * and presses drop. The static fields hold the one running attempt, so each public entry refuses
 * while a non-idle state runs. Begin hooks the build-start and game-state events, which confirm
 * the builder's seeds and move the state to InLevel or Failed. Failures land in Failure and the
 * log.
 */
using CellMenu;
using GameData;
using GTFO.API;
using LevelGeneration;
using Player;
using SNetwork;
using UnityEngine;

namespace ForgeCore;
/// <summary>
/// Drives the game's menus into an expedition hosted alone, optionally with fixed seeds and bots, and out of
/// it again.
/// </summary>
public static class SoloDrop {

    /// <summary>
    /// Seconds to wait for bots to take their slots and get agents. Ready and BotsSettled share one
    /// start time for this wait in _botsWaitFrom.
    /// </summary>
    private const float BotsLimit = 30f;
    /// <summary>
    /// Seconds CheckRequest lets the game stay in the lobby after drop was pressed, measured on
    /// real time since startup so time scale does not stretch it.
    /// </summary>
    private const float RequestLimit = 5f;
    /// <summary>
    /// Seconds FollowLeave allows, counted from the call to Leave, to reach no lobby, or a lobby
    /// without a floor.
    /// </summary>
    public const float LeaveLimit = 60f;

    // The game's states in which the expedition is already ending on its own.
    private const eGameStateName ExpeditionFailState = (eGameStateName)11;
    private const eGameStateName FirstEndingState = (eGameStateName)14;
    private const eGameStateName LastEndingState = (eGameStateName)16;

    private const eCM_MenuPage NoPage = (eCM_MenuPage)0;
    private const eCM_MenuPage IntroPage = (eCM_MenuPage)6;
    private const eCM_MenuPage StartPage = (eCM_MenuPage)7;
    private const eCM_MenuPage RundownPage = (eCM_MenuPage)8;
    private const eCM_MenuPage RundownSelectPage = (eCM_MenuPage)9;
    private const eCM_MenuPage LoadoutPage = (eCM_MenuPage)13;
    private const CM_IntroStep InjectStep = (CM_IntroStep)4;
    private const eRundownKey LocalRundown = (eRundownKey)5;
    private const SNet_PlayerSlotManager.SlotPermission BotSlot = (SNet_PlayerSlotManager.SlotPermission)3;
    private const SNet_PlayerSlotManager.SlotPermission ClosedSlot = (SNet_PlayerSlotManager.SlotPermission)1;
    private const eSessionCommandType EndSessionCommand = (eSessionCommandType)3;

    /// <summary>
    /// Set only by Begin and read by every later step of the same attempt.
    /// </summary>
    private static LevelId _level;
    private static LevelSeeds? _seeds;
    private static int _bots;
    /// <summary>
    /// One-shot guards, cleared by Begin. Menu and Ready run again on each Tick until the page
    /// changes, so these keep each button to one press per attempt.
    /// </summary>
    private static bool _injectPressed;
    private static bool _startPressed;
    private static bool _readyPressed;
    /// <summary>
    /// Set by GameState once the game leaves NoLobby and Lobby after the drop request. After that,
    /// a return to either of those states fails the attempt, and CheckRequest stops timing.
    /// </summary>
    private static bool _generationEntered;
    /// <summary>
    /// True for Rejoin. ArrangeSlots then leaves slot permissions untouched and only checks that
    /// the local player is alone and seated.
    /// </summary>
    private static bool _keepSlots;
    /// <summary>
    /// -1 means no bot wait has started yet.
    /// </summary>
    private static float _botsWaitFrom;
    private static float _requestedAt;
    private static float _leaveFrom;

    public static SoloDropState State { get; private set; }

    public static string Failure { get; private set; } = "";

    /// <summary>
    /// Includes the outcomes InLevel, Failed and Left, so a new Start, Rejoin or Leave may follow
    /// any finished attempt.
    /// </summary>
    private static bool Idle => State is SoloDropState.Idle or SoloDropState.InLevel or SoloDropState.Failed or SoloDropState.Left;

    private static void RequireIdle() {
        if (!Idle) {
            throw new InvalidOperationException("A solo drop is already running (" + State + ").");
        }
    }

    /// <summary>
    /// Begins from the main menu with no lobby. The first bots other slots are opened for bots and
    /// the rest are closed.
    /// </summary>
    public static void Start(LevelId level, LevelSeeds? seeds = null, int bots = 0) {
        RequireIdle();
        if (!level.IsValid) {
            throw new ArgumentException("The level is not a valid expedition.", nameof(level));
        }

        if (bots < 0 || bots > 3) {
            throw new ArgumentOutOfRangeException(nameof(bots), bots, "Bots fill 0 to 3 of the other slots.");
        }

        Begin(level, seeds, bots, false, SoloDropState.Menu);
    }

    /// <summary>
    /// Drops again from a lobby this machine already hosts alone, keeping slots as they are, with
    /// no seeds or bots. The state machine starts at Lobby, skipping the menu steps.
    /// </summary>
    public static void Rejoin(LevelId level) {
        RequireIdle();
        if (!level.IsValid) {
            throw new ArgumentException("The level is not a valid expedition.", nameof(level));
        }

        if (GameStateManager.CurrentStateName != eGameStateName.Lobby || !SNet.IsInLobby || !SNet.IsMaster) {
            throw new InvalidOperationException("Rejoin starts from a lobby this machine hosts.");
        }

        if (Players.OtherHumanInLobby()) {
            throw new InvalidOperationException("Another human is in the lobby.");
        }

        Begin(level, null, 0, true, SoloDropState.Lobby);
    }

    /// <summary>
    /// Ends a hosted solo expedition, and FollowLeave then watches for the return to the lobby. No
    /// events are hooked for this, since GameState acts only in Requested.
    /// </summary>
    public static void Leave() {
        RequireIdle();
        var state = GameStateManager.CurrentStateName;
        if (state == eGameStateName.NoLobby || state == eGameStateName.Lobby) {
            throw new InvalidOperationException("The game is not in an expedition.");
        }

        if (!SNet.IsInLobby || !SNet.IsMaster) {
            throw new InvalidOperationException("This machine does not host the expedition.");
        }

        if (Players.OtherHumanInLobby()) {
            throw new InvalidOperationException("Another human is in the lobby.");
        }

        Unhook();
        _level = default;
        Failure = "";
        _leaveFrom = Time.realtimeSinceStartup;
        State = SoloDropState.Leaving;
        // When the game is already failing or ending the expedition, no end command is sent and
        // FollowLeave only waits.
        if (state == ExpeditionFailState || state is >= FirstEndingState and <= LastEndingState) {
            return;
        }

        // A false return from SessionCommand fails at once, instead of waiting out LeaveLimit.
        if (SNet.Sync == null || !SNet.Sync.SessionCommand(EndSessionCommand, 0)) {
            Fail("The game refused to end the expedition in state " + state + ".");
        }
    }

    private static void FollowLeave() {
        var state = GameStateManager.CurrentStateName;
        // In Lobby, the leave counts as done only once the level's floor is gone; until then it
        // keeps waiting.
        if (state == eGameStateName.NoLobby || (state == eGameStateName.Lobby && Builder.CurrentFloor == null)) {
            State = SoloDropState.Left;
            return;
        }

        // Example: Leave at 100 s real time and still not back at 160.5 s; 60.5 is more than 60,
        // so it fails.
        if (Time.realtimeSinceStartup - _leaveFrom > LeaveLimit) {
            Fail("The game did not reach the lobby within " + LeaveLimit + " s of ending the expedition; it is in " + state + ".");
        }
    }

    /// <summary>
    /// Shared setup for Start and Rejoin. It resets every per-attempt flag and timer, and removes
    /// each handler before adding it, so repeated attempts never stack a second subscription.
    /// </summary>
    private static void Begin(LevelId level, LevelSeeds? seeds, int bots, bool keepSlots, SoloDropState first) {
        _level = level;
        _seeds = seeds;
        _bots = bots;
        _keepSlots = keepSlots;
        Failure = "";
        _injectPressed = _startPressed = _readyPressed = _generationEntered = false;
        _botsWaitFrom = -1f;
        State = first;
        LevelAPI.OnBuildStart -= VerifyBuilder;
        LevelAPI.OnBuildStart += VerifyBuilder;
        EventAPI.OnGameStateChanged -= GameState;
        EventAPI.OnGameStateChanged += GameState;
    }

    /// <summary>
    /// Abandons a running attempt without touching the game; whatever menu, lobby or session it
    /// reached stays. When idle it returns and keeps the earlier outcome.
    /// </summary>
    public static void Cancel() {
        if (Idle) {
            return;
        }

        Unhook();
        State = SoloDropState.Idle;
    }

    /// <summary>
    /// Requested and Leaving are handled before the Idle check and outside the try block, and they
    /// fail through Fail on timeouts. The other running states throw on any broken precondition,
    /// and the catch turns that into Fail with the full exception text.
    /// </summary>
    internal static void Tick() {
        if (State == SoloDropState.Requested) {
            CheckRequest();
            return;
        }

        if (State == SoloDropState.Leaving) {
            FollowLeave();
            return;
        }

        if (Idle) {
            return;
        }

        try {
            if (SNet.IsInLobby) {
                // In the Lobby state a missing host role only makes the step below wait. In Select
                // and Ready it fails the attempt.
                if (State != SoloDropState.Lobby && !SNet.IsMaster) {
                    throw new InvalidOperationException("Solo host authority was lost.");
                }

                if (Players.OtherHumanInLobby()) {
                    throw new InvalidOperationException("Another human entered the lobby.");
                }
            }

            switch (State) {
                case SoloDropState.Menu:
                    Menu();
                    break;
                case SoloDropState.Lobby:
                    // Waits until the hosted lobby exists, the local player is seated and the
                    // slots are arranged. It then selects the expedition as master and opens the
                    // loadout page; if anything is missing, it retries on the next Tick.
                    if (GameStateManager.CurrentStateName == eGameStateName.Lobby && SNet.IsInLobby && SNet.IsMaster
                        && SNet.LocalPlayer?.IsInSlot == true && ArrangeSlots(false)) {
                        RundownManager.MasterSelectActiveExpedition(LocalRundown, (eRundownTier)_level.Tier, _level.Index, RundownManager.GetLocalRundownKey(_level.RundownId), _level.RundownId);
                        GuiManager.MainMenuLayer.ChangePage(LoadoutPage, false);
                        State = SoloDropState.Select;
                    }

                    break;
                case SoloDropState.Select:
                    // ApplySeeds edits the active expedition data, so it runs only once
                    // ActiveMatches confirms the selection and the loadout page is current.
                    if (ArrangeSlots(false) && ActiveMatches() && CM_PageLoadout.Current != null && GuiManager.MainMenuLayer.m_currentPageEnum == LoadoutPage) {
                        ApplySeeds();
                        State = SoloDropState.Ready;
                    }

                    break;
                case SoloDropState.Ready:
                    Ready();
                    break;
            }
        } catch (Exception e) {
            Fail(e.Message, e.ToString());
        }
    }

    /// <summary>
    /// Each call gets through as many gates as are already met and returns at the first that is
    /// not: slots with bots joined, the loadout page, the own ready press, everyone ready, an
    /// enabled drop button, seeds reread and bots with agents. Only after all of them is the drop
    /// pressed.
    /// </summary>
    private static void Ready() {
        if (!ActiveMatches()) {
            throw new InvalidOperationException("The selected expedition changed before the drop.");
        }

        if (GameStateManager.CurrentStateName != eGameStateName.Lobby) {
            throw new InvalidOperationException("The game left the lobby before the drop request.");
        }

        if (!ArrangeSlots(true)) {
            // Slots that are arranged apart from the bots count against the bot time limit.
            if (ArrangeSlots(false)) {
                // The first waiting call stamps the time. Example: stamped at 12 s, a call at 42.5
                // s is 30.5 s later and throws. When ArrangeSlots(false) is false too, it returns
                // without timing.
                if (_botsWaitFrom < 0f) {
                    _botsWaitFrom = Time.realtimeSinceStartup;
                } else if (Time.realtimeSinceStartup - _botsWaitFrom > BotsLimit) {
                    throw new InvalidOperationException("The lobby's bots did not take their slots in " + BotsLimit + " s: " + Lobby() + ".");
                }
            }

            return;
        }

        var loadout = CM_PageLoadout.Current;
        if (loadout == null) {
            return;
        }

        if (!GameStateManager.IsReady) {
            var ready = loadout.m_readyButton;
            // The ready button is clicked once, and only while its collider is enabled.
            if (!_readyPressed && ready != null && ready.m_collider?.enabled == true) {
                _readyPressed = true;
                loadout.OnReadyButtonClicked();
            }

            return;
        }

        if (!GameStateManager.IsEveryoneReady(false)) {
            return;
        }

        var drop = loadout.m_dropButton;
        // An enabled collider on the drop button is the condition for going on.
        if (drop == null || drop.m_collider?.enabled != true) {
            return;
        }

        // Seeds are reread here on every call, so a change since Select throws before the request.
        VerifySeeds();
        if (BotsSettled()) {
            // State becomes Requested before the press, so a game-state change raised during the
            // press already reaches GameState past its state check.
            State = SoloDropState.Requested;
            _requestedAt = Time.realtimeSinceStartup;
            loadout.EXT_StartExpedition();
        }
    }

    /// <summary>
    /// Settled means a PlayerManager exists and no lobby bot lacks a player agent. On success it
    /// sets the manager's missing time to -1. It shares _botsWaitFrom with Ready, so the limit runs
    /// from the first wait of either kind.
    /// </summary>
    private static bool BotsSettled() {
        var now = Time.realtimeSinceStartup;
        var manager = PlayerManager.Current;
        var settled = manager != null;
        var players = SNet.LobbyPlayers;
        if (settled && players != null) {
            for (var i = 0; i < players.Count; i++) {
                if (players[i] != null && players[i].IsBot && !players[i].HasPlayerAgent) {
                    settled = false;
                }
            }
        }

        if (settled) {
            manager.m_playerMissingTime = -1f;
            return true;
        }

        if (_botsWaitFrom < 0f) {
            _botsWaitFrom = now;
        } else if (now - _botsWaitFrom > BotsLimit) {
            throw new InvalidOperationException("The lobby's bots did not settle in " + BotsLimit + " s, the game would refuse the drop: " + Lobby() + ".");
        }

        return false;
    }

    private static void CheckRequest() {
        // Fails only if generation never began and the game is still in the lobby more than
        // RequestLimit seconds after the press. Example: pressed at 50 s and still in the lobby at
        // 55.2 s fails.
        if (_generationEntered || GameStateManager.CurrentStateName != eGameStateName.Lobby || Time.realtimeSinceStartup - _requestedAt <= RequestLimit) {
            return;
        }

        Fail("The game was asked for the drop and stayed in the lobby for " + RequestLimit + " s: " + Lobby() + ".");
    }

    /// <summary>
    /// Builds the text appended to bot and request failures: whether this machine is master, then
    /// each lobby player's name, with agent presence for bots.
    /// </summary>
    private static string Lobby() {
        var text = "host " + SNet.IsMaster + ", in lobby";
        var players = SNet.LobbyPlayers;
        if (players != null) {
            for (var i = 0; i < players.Count; i++) {
                var player = players[i];
                if (player != null) {
                    text = text + " " + player.NickName + (player.IsBot ? " (bot, agent " + player.HasPlayerAgent + ")" : "");
                }
            }
        }

        return text;
    }

    private static void Menu() {
        // The attempt must create its own session, so an existing lobby or session hub fails it.
        if (SNet.IsInLobby || (SNet.LocalPlayer?.IsInSessionHub ?? false)) {
            throw new InvalidOperationException("A lobby or session already exists; the drop cannot take it over.");
        }

        var layer = GuiManager.MainMenuLayer;
        var intro = layer?.PageIntro;
        // Inject is pressed only on the intro's inject step, once all three loading flags and the
        // rundown progression report ready.
        if (!_injectPressed && intro != null && layer.m_currentPageEnum == IntroPage && intro.m_step == InjectStep
            && intro.m_startupLoaded && intro.m_sharedLoaded && intro.m_enemiesLoaded && RundownManager.RundownProgressionReady) {
            _injectPressed = true;
            intro.EXT_PressInject(0);
        }

        if (layer != null && layer.m_currentPageEnum == StartPage && layer.PageStart.m_ready && !_startPressed) {
            _startPressed = true;
            layer.PageStart.EXT_PressStart();
        }

        if (layer == null || RundownManager.Current == null || !RundownManager.RundownProgressionReady) {
            return;
        }

        var page = layer.m_currentPageEnum;
        // Nothing further happens until the intro and start pages are past, and only while the
        // game is still in NoLobby.
        if (page == NoPage || page == IntroPage || page == StartPage || GameStateManager.CurrentStateName != eGameStateName.NoLobby) {
            return;
        }

        if (page != RundownPage && page != RundownSelectPage) {
            // From any other page it first navigates to rundown selection, then goes on at a later
            // Tick.
            layer.ChangePage(RundownSelectPage, false);
            return;
        }

        if (Globals.Global.UseLocalRundownOverride) {
            throw new InvalidOperationException("The local rundown override is on; the active rundown cannot be selected.");
        }

        // Checking here means a missing level, or bots for a single-player level, fail before any
        // session exists.
        RequireExpedition();
        Globals.Global.RundownIdToLoad = _level.RundownId;
        // Lobby is set before CreateHub so that the next Tick waits for the lobby in the Lobby
        // case. In Menu, an existing lobby would throw.
        State = SoloDropState.Lobby;
        SNet.SessionHub.CreateHub(default(LobbyType), true, default(SNet_SessionHub.eSessionType));
    }

    /// <summary>
    /// Reads only the data blocks and changes no game state. Bots are refused only for expeditions
    /// marked single-player.
    /// </summary>
    public static SoloDropRefusal Check(LevelId level, int bots = 0) {
        var rundown = GameDataBlockBase<RundownDataBlock>.GetBlock(level.RundownId);
        if (rundown == null) {
            return SoloDropRefusal.RundownMissing;
        }

        if (!level.IsValid) {
            return SoloDropRefusal.LevelMissing;
        }

        // Tier counts from 1, so Tier 3 picks TierC. An index at or past the tier's count gives
        // LevelMissing.
        var tier = new[] { rundown.TierA, rundown.TierB, rundown.TierC, rundown.TierD, rundown.TierE }[level.Tier - 1];
        var expedition = tier != null && level.Index < tier.Count ? tier[level.Index] : null;
        if (expedition == null || !expedition.Enabled || expedition.LevelLayoutData == 0u) {
            return SoloDropRefusal.LevelMissing;
        }

        if (bots <= 0 || !expedition.IsSinglePlayer) {
            return SoloDropRefusal.None;
        }

        return SoloDropRefusal.NoBots;
    }

    private static void RequireExpedition() {
        var refusal = Check(_level, _bots);
        if (refusal != SoloDropRefusal.None) {
            throw new InvalidOperationException("Expedition " + _level.Coordinate + " cannot start: " + refusal + ".");
        }
    }

    /// <summary>
    /// Matches only when the rundown to load, the local rundown key, tier, index and active
    /// expedition all agree with _level.
    /// </summary>
    private static bool ActiveMatches() {
        var active = RundownManager.GetActiveExpeditionData();
        return Globals.Global.RundownIdToLoad == _level.RundownId
            && active.rundownType == LocalRundown
            && RundownManager.ActiveRundownKey == RundownManager.GetLocalRundownKey(_level.RundownId)
            && (int)active.tier == _level.Tier
            && active.expeditionIndex == _level.Index
            && RundownManager.ActiveExpedition != null;
    }

    /// <summary>
    /// Puts the host and session seeds into the active expedition data and passes it to
    /// TrySetActiveExpedition. It then sets the build seed on the active expedition and rereads all
    /// three.
    /// </summary>
    private static void ApplySeeds() {
        if (_seeds is not { } seeds) {
            return;
        }

        var active = RundownManager.GetActiveExpeditionData();
        active.hostIDSeed = seeds.HostIdSeed;
        active.sessionSeed = seeds.SessionSeed;
        if (!RundownManager.Current.TrySetActiveExpedition(active)) {
            throw new InvalidOperationException("The game's expedition setter rejected the seeds.");
        }

        RundownManager.ActiveExpedition.Seeds.BuildSeed = seeds.BuildSeed;
        VerifySeeds();
    }

    /// <summary>
    /// Compares the seeds in the active data and those GetSeeds reports, plus the build seed, so a
    /// mismatch in any of those places throws.
    /// </summary>
    private static void VerifySeeds() {
        if (!ActiveMatches()) {
            throw new InvalidOperationException("The active expedition is not the requested one.");
        }

        if (_seeds is not { } seeds) {
            return;
        }

        var active = RundownManager.GetActiveExpeditionData();
        var expedition = RundownManager.ActiveExpedition;
        expedition.GetSeeds(out int host, out int session);
        if (active.hostIDSeed != seeds.HostIdSeed || active.sessionSeed != seeds.SessionSeed || host != seeds.HostIdSeed
            || session != seeds.SessionSeed || expedition.Seeds.BuildSeed != seeds.BuildSeed) {
            throw new InvalidOperationException("The game read the seeds back differently: build " + expedition.Seeds.BuildSeed + ", host " + host + ", session " + session + ".");
        }
    }

    /// <summary>
    /// With botsJoined false it only requires the right slot permissions and the lobby list. With
    /// true, bots must also be seated with agents and backpacks.
    /// </summary>
    private static bool ArrangeSlots(bool botsJoined) {
        // Rejoin path: true only when the local player is the sole lobby entry and seated.
        if (_keepSlots) {
            var lobby = SNet.LobbyPlayers;
            if (lobby != null && lobby.Count == 1 && (lobby[0]?.IsLocal ?? false)) {
                return SNet.LocalPlayer?.IsInSlot ?? false;
            }

            return false;
        }

        var others = 0;
        var localInSlot = false;
        var botsReady = true;
        var botsPresent = 0;
        var strayInClosed = false;
        for (var slot = 0; slot < SNet.Slots.PlayerSlots.Length; slot++) {
            var player = SNet.Slots.GetPlayerInSlot(slot);
            if (player?.IsLocal == true) {
                localInSlot = true;
                continue;
            }

            if (player != null && !player.IsBot) {
                throw new InvalidOperationException("Another human occupies a player slot.");
            }

            // Non-local slots are counted in slot order. The first _bots of them get the bot
            // permission and the rest are closed; for example, with 2 bots and the local player in
            // slot 0, slots 1 and 2 are opened for bots.
            var forBot = others++ < _bots;
            var permission = forBot ? BotSlot : ClosedSlot;
            if (SNet.Slots.GetSlotPermission(slot) != permission) {
                SNet.Slots.SetSlotPermission(slot, permission);
                // The permission is read back after writing, so a setter that has no effect throws
                // instead of the attempt waiting on it.
                if (SNet.Slots.GetSlotPermission(slot) != permission) {
                    throw new InvalidOperationException("Slot " + slot + " did not become " + permission + ".");
                }
            }

            if (player == null) {
                continue;
            }

            if (!forBot) {
                strayInClosed = true;
            } else {
                botsPresent++;
                botsReady &= player.IsInSlot && player.HasPlayerAgent && PlayerBackpackManager.GetBackpack(player) != null;
            }
        }

        var players = SNet.LobbyPlayers;
        // False while anyone but the local player is in the lobby list, or while a player sits in
        // a slot meant to be closed.
        if (strayInClosed || players == null || players.Count != 1 || players[0]?.IsLocal != true) {
            return false;
        }

        return localInSlot && (!botsJoined || (botsPresent == _bots && botsReady));
    }

    /// <summary>
    /// Runs at build start, and only in Requested with seeds set. The attempt fails if the
    /// builder's seeds differ or a random source is null.
    /// </summary>
    private static void VerifyBuilder() {
        if (State != SoloDropState.Requested || _seeds is not { } seeds) {
            return;
        }

        if ((int)Builder.BuildSeed == seeds.BuildSeed && Builder.HostIDSeedRandom?.Seed == seeds.HostIdSeed && Builder.SessionSeedRandom?.Seed == seeds.SessionSeed) {
            return;
        }

        Fail("The builder generates with other seeds than requested: build " + Builder.BuildSeed + ", host " + Builder.HostIDSeedRandom?.Seed + ", session " + Builder.SessionSeedRandom?.Seed + ".");
    }

    /// <summary>
    /// Acts only in Requested. The first state other than NoLobby or Lobby marks generation as
    /// entered, and reaching InLevel ends the attempt and unhooks.
    /// </summary>
    private static void GameState(eGameStateName previous, eGameStateName next) {
        if (State != SoloDropState.Requested) {
            return;
        }

        if (next != eGameStateName.NoLobby && next != eGameStateName.Lobby) {
            _generationEntered = true;
        } else if (_generationEntered) {
            Fail("The drop returned to " + next + "; it is not retried.");
        }

        if (next == eGameStateName.InLevel) {
            State = SoloDropState.InLevel;
            Unhook();
        }
    }

    private static void Fail(string reason, string? detail = null) {
        // The first failure wins: a later Fail neither overwrites Failure nor logs again.
        if (State == SoloDropState.Failed) {
            return;
        }

        Failure = reason;
        State = SoloDropState.Failed;
        Unhook();
        // Failure keeps the short reason, while the log gets the detail, such as a full exception,
        // when one is given.
        Plugin.Logger.Error("core-solo-drop-failed", "Solo drop of " + _level.Coordinate + " failed: " + (detail ?? reason));
    }

    private static void Unhook() {
        // Called on every path that leaves or abandons an attempt.
        LevelAPI.OnBuildStart -= VerifyBuilder;
        EventAPI.OnGameStateChanged -= GameState;
    }
}
