namespace ForgeCore;

/// <summary>
/// Game events that more than one mod needs to hear. ForgeCore watches them once and passes them on, so a mod
/// subscribes to one static event instead of patching the game each time it wants to know.
/// </summary>
public static class GameEvents
{
    private static Action? _master;
    private static Action? _migrated;
    private static Action? _language;
    private static Action? _levelEnded;
    private static Action? _checkpointReached;
    private static Action? _checkpointReloaded;
    private static Action? _localPlayerDown;
    private static Action? _state;
    private static Action<bool>? _lobby;
    private static Action<uint?, int, int>? _expeditionSelected;

    /// <summary>Whether the player is in the lobby.</summary>
    public static bool InLobby { get; private set; }

    /// <summary>Raised exactly when <see cref="InLobby"/> changes. Later subscribers are not replayed the state.</summary>
    public static event Action<bool>? LobbyChanged
    {
        add => _lobby += value;
        remove => _lobby -= value;
    }

    /// <summary>Raised when the local player goes down.</summary>
    public static event Action? LocalPlayerDown
    {
        // The hook runs on every subscription, not only the first, so what it installs must bear
        // repeated calls. By default it does nothing.
        add { NeedLocalPlayerDown(); _localPlayerDown += value; }
        remove => _localPlayerDown -= value;
    }

    /// <summary>Raised whenever the game's state changes.</summary>
    public static event Action? StateChanged
    {
        add => _state += value;
        remove => _state -= value;
    }

    /// <summary>
    /// Raised for a selected expedition, with its rundown id (null when there is none), its tier and its index.
    /// </summary>
    public static event Action<uint?, int, int>? ExpeditionSelected
    {
        add { NeedExpeditionSelected(); _expeditionSelected += value; }
        remove => _expeditionSelected -= value;
    }

    /// <summary>
    /// The current master, or 0. <see cref="MasterChanged"/> fires when it changes, and also when a local change is
    /// reported while a master is set.
    /// </summary>
    public static ulong Master { get; private set; }

    public static event Action? MasterChanged
    {
        add => _master += value;
        remove => _master -= value;
    }

    /// <summary>Raised when the master migrates.</summary>
    public static event Action? MasterMigrated
    {
        add => _migrated += value;
        remove => _migrated -= value;
    }

    /// <summary>
    /// A number that increases each time the game's language changes -- compare the number, then read the text again.
    /// </summary>
    public static int LanguageRevision { get { NeedLanguage(); return _languageRevision; } }

    /// <summary>
    /// Reading LanguageRevision also calls NeedLanguage, so a mod that only polls still gets the
    /// language watched.
    /// </summary>
    public static event Action? LanguageChanged { add { NeedLanguage(); _language += value; } remove => _language -= value; }

    /// <summary>Raised when the run's level ends.</summary>
    public static event Action? LevelEnded
    {
        add => _levelEnded += value;
        remove => _levelEnded -= value;
    }

    /// <summary>Raised at a checkpoint.</summary>
    public static event Action? CheckpointReached
    {
        add => _checkpointReached += value;
        remove => _checkpointReached -= value;
    }

    /// <summary>Raised when a checkpoint is reloaded.</summary>
    public static event Action? CheckpointReloaded
    {
        add => _checkpointReloaded += value;
        remove => _checkpointReloaded -= value;
    }

    internal static void NoteMaster(ulong master, bool localChanged = false, Action? settled = null)
    {
        // Decided before Master is overwritten. With Master at 5, NoteMaster(5, true) raises,
        // while NoteMaster(0, true) with Master at 0 does not.
        var changed = master != Master || (localChanged && master != 0);
        Master = master;
        // Runs after Master holds the new value and before handlers, so handlers see whatever it
        // settled.
        settled?.Invoke();
        if (changed)
        {
            Raise(_master, "master-changed");
        }
    }

    internal static void NoteMasterMigrated() => Raise(_migrated, "master-migrated");

    internal static void NoteLanguage()
    {
        // Bumped before raising, so handlers already read the new revision.
        _languageRevision++;
        Raise(_language, "language-changed");
    }

    internal static void NoteLevelEnded() => Raise(_levelEnded, "level-ended");

    internal static void NoteCheckpointReached() => Raise(_checkpointReached, "checkpoint-reached");

    internal static void NoteCheckpointReloaded() => Raise(_checkpointReloaded, "checkpoint-reloaded");

    internal static void NoteLocalPlayerDown() => Raise(_localPlayerDown, "local-player-down");

    /// <summary>Seed the lobby bit from the game's current state without raising <see cref="LobbyChanged"/>.</summary>
    internal static void SeedLobby(bool inLobby) => InLobby = inLobby;

    internal static void NoteState() => Raise(_state, "state-changed");

    internal static void NoteLobby(bool inLobby)
    {
        // Repeated notes of the same state are dropped. SeedLobby sets the bit silently, so a
        // seeded state is not later reported as a change.
        if (inLobby == InLobby)
        {
            return;
        }
        InLobby = inLobby;
        Raise(_lobby, inLobby, "lobby-changed");
    }

    /// <summary>
    /// Expedition handlers have their own failure key, apart from core-handler-failed.
    /// </summary>
    internal static void NoteExpeditionSelected(uint? rundownId, int tier, int index) =>
        Log.For("ForgeCore").RaiseEach(_expeditionSelected, rundownId, tier, index, "core-expedition-selected-handler-failed", "expedition-selected");

    private static void Raise(Action<bool>? handlers, bool value, string key)
    {
        Log.For("ForgeCore").RaiseEach(handlers, value, "core-handler-failed", key);
    }

    private static void Raise(Action? handlers, string key)
    {
        Log.For("ForgeCore").RaiseEach(handlers, "core-handler-failed", key);
    }

    /// <summary>
    /// Drops every subscriber and returns state to its defaults. The Need hooks are kept, and the
    /// language revision restarts at 0.
    /// </summary>
    internal static void Reset()
    {
        _state = null;
        _localPlayerDown = null;
        _checkpointReloaded = null;
        _checkpointReached = null;
        _levelEnded = null;
        _language = null;
        _migrated = null;
        _master = null;
        _lobby = null;
        _expeditionSelected = null;
        Master = 0;
        InLobby = false;
        Session.Reset();
        _languageRevision = 0;
    }

    internal static Action NeedLanguage { get; set; } = static () => { };
    internal static Action NeedLocalPlayerDown { get; set; } = static () => { };
    internal static Action NeedExpeditionSelected { get; set; } = static () => { };

    private static int _languageRevision;
}
