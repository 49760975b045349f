/*
 * Holds game-wide signals as static events: each event's add and remove go to a private delegate
 * field, and internal Note methods update any cached state and fan the event out. Every raise
 * walks the invocation list with one try per handler, so a throwing subscriber is logged and the
 * rest still run. Three hooks, NeedLanguage, NeedLocalPlayerDown and NeedExpeditionSelected, run
 * from a subscribe or a read so their patch is armed lazily. Reset clears every handler and the
 * cached Master, lobby and language values.
 */
using System;

namespace ForgeCore;

// Game-level signals the mods keep each re-deriving.
public static class GameEvents
{
    /// <summary>
    /// Backing delegates for the custom event accessors; the Note methods read these fields
    /// directly rather than going through the events.
    /// </summary>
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
    /// <summary>
    /// Counts NoteLanguage calls since the last Reset, so a value read earlier can be compared with
    /// the current one to spot a language change.
    /// </summary>
    private static int _languageRevision;

    // Some events arm their patch only once they have a subscriber (or, for the
    // language, a reader). Defaults are no-ops for library-only load.
    internal static Action NeedLanguage { get; set; } = static () => { };
    internal static Action NeedLocalPlayerDown { get; set; } = static () => { };
    internal static Action NeedExpeditionSelected { get; set; } = static () => { };

    // Starts out false, so a patch that is not up yet reads as "this is not a
    // lobby" rather than wedging true.
    public static bool InLobby { get; private set; }

    /// <summary>
    /// Raised only by NoteLobby, and only when the value actually flips; SeedLobby changes InLobby
    /// without raising this.
    /// </summary>
    public static event Action<bool>? LobbyChanged
    {
        add => _lobby += value;
        remove => _lobby -= value;
    }

    public static event Action? StateChanged
    {
        add => _state += value;
        remove => _state -= value;
    }

    // The Nullables carry the not-yet-known picture rather than a sentinel that
    // could collide with a real id.
    public static event Action<uint?, int, int>? ExpeditionSelected
    {
        // NeedExpeditionSelected runs on every add, not only the first, and nothing on remove
        // undoes it.
        add { NeedExpeditionSelected(); _expeditionSelected += value; }
        remove => _expeditionSelected -= value;
    }

    /// <summary>
    /// Set only through NoteMaster and returned to zero by Reset.
    /// </summary>
    public static ulong Master { get; private set; }

    public static event Action? MasterChanged
    {
        add => _master += value;
        remove => _master -= value;
    }

    public static event Action? MasterMigrated
    {
        add => _migrated += value;
        remove => _migrated -= value;
    }

    public static int LanguageRevision
    {
        get
        {
            // Reading the revision is enough to arm the language patch, even with no
            // LanguageChanged subscriber.
            NeedLanguage();
            return _languageRevision;
        }
    }

    public static event Action? LanguageChanged
    {
        add { NeedLanguage(); _language += value; }
        remove => _language -= value;
    }

    public static event Action? LevelEnded
    {
        add => _levelEnded += value;
        remove => _levelEnded -= value;
    }

    public static event Action? CheckpointReached
    {
        add => _checkpointReached += value;
        remove => _checkpointReached -= value;
    }

    public static event Action? CheckpointReloaded
    {
        add => _checkpointReloaded += value;
        remove => _checkpointReloaded -= value;
    }

    public static event Action? LocalPlayerDown
    {
        add { NeedLocalPlayerDown(); _localPlayerDown += value; }
        remove => _localPlayerDown -= value;
    }

    internal static void NoteMaster(ulong master, bool localChanged = false)
    {
        // Skips an unchanged value unless the caller flags a local change, and even then a zero
        // master never re-raises. With Master at 5: NoteMaster(5) returns, NoteMaster(5, true)
        // raises MasterChanged again, and NoteMaster(0, true) with Master already 0 returns.
        if (master == Master && (!localChanged || master == 0))
        {
            return;
        }

        Master = master;
        Raise(_master, "master-changed");
    }

    internal static void NoteMasterMigrated() => Raise(_migrated, "master-migrated");

    internal static void NoteLanguage()
    {
        // Incremented before raising, so handlers that read LanguageRevision already see the new
        // value.
        _languageRevision++;
        Raise(_language, "language-changed");
    }

    internal static void NoteLevelEnded() => Raise(_levelEnded, "level-ended");

    internal static void NoteCheckpointReached() => Raise(_checkpointReached, "checkpoint-reached");

    internal static void NoteCheckpointReloaded() => Raise(_checkpointReloaded, "checkpoint-reloaded");

    internal static void NoteLocalPlayerDown() => Raise(_localPlayerDown, "local-player-down");

    internal static void SeedLobby(bool inLobby)
    {
        // Sets the starting state without raising LobbyChanged, so a later NoteLobby with the same
        // value stays silent.
        InLobby = inLobby;
    }

    internal static void NoteState() => Raise(_state, "state-changed");

    internal static void NoteLobby(bool inLobby)
    {
        if (inLobby == InLobby)
        {
            return;
        }

        InLobby = inLobby;
        Raise(_lobby, inLobby, "lobby-changed");
    }

    internal static void NoteExpeditionSelected(uint? rundownId, int tier, int index)
    {
        // Mirrors Raise for the three-argument handler type; a failure is logged under its own key
        // instead of the shared core-handler-failed one.
        Action<uint?, int, int>? handlers = _expeditionSelected;
        if (handlers is null)
        {
            return;
        }

        foreach (Action<uint?, int, int> handler in handlers.GetInvocationList())
        {
            try
            {
                handler(rundownId, tier, index);
            }
            catch (Exception e)
            {
                Log.For("ForgeCore").ErrorOnce("core-expedition-selected-handler-failed",
                    $"An expedition-selected handler failed: {e}");
            }
        }
    }

    // One handler failing does not take the rest down with it.
    private static void Raise(Action<bool>? handlers, bool value, string key)
    {
        if (handlers is null)
        {
            return;
        }

        // GetInvocationList returns a copy of the handlers, so a handler that subscribes or
        // unsubscribes during the raise does not change which handlers run this time.
        foreach (Action<bool> handler in handlers.GetInvocationList())
        {
            try
            {
                handler(value);
            }
            catch (Exception e)
            {
                Log.For("ForgeCore").ErrorOnce("core-handler-failed", $"A {key} handler failed: {e}");
            }
        }
    }

    private static void Raise(Action? handlers, string key)
    {
        if (handlers is null)
        {
            return;
        }

        foreach (Action handler in handlers.GetInvocationList())
        {
            try
            {
                handler();
            }
            catch (Exception e)
            {
                // The log key is the same for every event raised through this overload and the one
                // above; only the message text names the event.
                Log.For("ForgeCore").ErrorOnce("core-handler-failed", $"A {key} handler failed: {e}");
            }
        }
    }

    // World restart: the game process outlives the world, and our statics
    // outlive both; without this a subscriber re-added after restart double-fires.
    internal static void Reset()
    {
        // Only handlers and cached values are cleared; the Need hook properties keep whatever was
        // assigned to them.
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
        Master = default;
        InLobby = false;
        Session.Reset();
        _languageRevision = 0;
    }
}
