using System.Reflection;
using UnityEngine;

namespace ForgeAudio;

public sealed class PlayOptions
{
  /// <summary>
  /// OfGain hands out one shared instance per distinct gain, and init-only properties keep callers
  /// from changing it. Entries are only ever added.
  /// </summary>
  private static readonly Dictionary<float, PlayOptions> Gains = new();

  public float Gain { get; init; } = 1f;
  public float? Pitch { get; init; }
  public int? Variant { get; init; }
  public float StartSeconds { get; init; }
  public bool IsSelf { get; init; }
  public int? Dimension { get; init; }
  public object? Emitter { get; init; }
  internal bool Prewarm { get; init; }
  public static PlayOptions OfGain(float gain)
  {
    if (!Gains.TryGetValue(gain, out var cached)) Gains.Add(gain, cached = new PlayOptions { Gain = gain });
    return cached;
  }
}

public readonly struct PlayResult
{
  private readonly PlayStatus _status; private readonly AudioHandle? _handle; private readonly AudioFailure _error;
  public PlayStatus Status => _status; public AudioHandle? Handle => _handle;
  /// <summary>
  /// A Rejected result with no error code reports NotReady instead of an empty failure. Every other
  /// combination returns the stored error as it is, which for accepted results is the default
  /// value.
  /// </summary>
  public AudioFailure Error => _status != PlayStatus.Rejected || _error.Code != AudioError.None ? _error : new(AudioError.NotReady, "Uninitialized play result.");
  /// <summary>
  /// Throttled and Rejected are not accepted, even though Prewarm treats Throttled as done.
  /// </summary>
  public bool Accepted => Status is PlayStatus.Played or PlayStatus.Virtualized;
  internal PlayResult(PlayStatus status, AudioHandle? handle = null, AudioFailure error = default) { _status = status; _handle = handle; _error = error; }
}

public sealed class AudioHandle
{
  internal readonly EndGate Gate = new();
  public long Generation { get; }
  public PlaybackState State => Playback?.State ?? PlaybackState.Ended;
  public EndReason? Reason { get; private set; }
  public event Action<EndReason>? Ended;
  internal Playback? Playback;
  internal AudioHandle(long generation) => Generation = generation;
  public bool Stop(float fadeSeconds = 0) => Engine.Control(this, fadeSeconds, ControlKind.Stop);
  public bool SetGain(float gain) => Engine.Control(this, gain, ControlKind.Gain);
  /// <summary>
  /// Gate.End lets only the first Finish through, so a stop and a natural end racing to finish
  /// report one reason. Reason is set before NotifyEnded because DispatchEnded reads Reason!.Value.
  /// </summary>
  internal void Finish(EndReason reason) { if (!Gate.End()) return; Playback = null; Reason = reason; Engine.NotifyEnded(this); }
  internal void DispatchEnded()
  {
    if (ForgeCore.Recording.Watched) ForgeCore.Recording.SoundEnded(Generation);
    // The event is cleared before listeners run, so a second dispatch cannot run them again. A
    // listener added during dispatch is not called by this one.
    var callback = Ended; Ended = null; if (callback is null) return;
    // Each listener gets its own try, so one failing listener is logged and the rest still run.
    foreach (Action<EndReason> listener in callback.GetInvocationList())
      try { listener(Reason!.Value); }
      catch (Exception exception) { AudioLog.Report(AudioError.CallbackFailed, exception.ToString()); }
  }
}

public sealed class AudioLibrary : IDisposable
{
  internal readonly ulong Key;
  internal Catalog Catalog = new();
  /// <summary>
  /// Cue names match regardless of case.
  /// </summary>
  internal readonly Dictionary<string, CueHandle> Cues = new(StringComparer.OrdinalIgnoreCase);
  internal readonly List<ClipLease> Assets = new();
  internal readonly Dictionary<ulong, CueHandle> CueKeys = new();
  internal AudioLibrary(string identity, string folder) { Identity = identity; Folder = folder; Key = SyncKey.Of(identity); }
  internal Dictionary<string, string>? Files;
  internal Dictionary<string, byte[]>? Bytes;
  private PrewarmProgress? _prewarm;
  public string Identity { get; }
  public string Folder { get; }
  public bool IsLoaded { get; internal set; }
  public bool IsDisposed { get; private set; }
  public AudioFailure? Error { get; internal set; }
  /// <summary>
  /// With a Files map, an unknown entry name throws KeyNotFoundException instead of falling back to
  /// Folder.
  /// </summary>
  internal string PathOf(string file) => Files is null ? Path.Combine(Folder, file) : Files[file];
  public AudioCue Cue(string cue) => new(this, cue ?? throw new ArgumentNullException(nameof(cue)));
  public static AudioLibrary? Find(string identity) => ForgeAudio.Assets.Find(identity);
  public bool Has(string cue) => cue is not null && Cues.ContainsKey(cue);
  public PlayResult Play(string cue, PlayOptions? options = null) => Engine.Play(this, cue, EmitterKind.TwoD, default, null, options);
  public PlayResult Play(string cue, Vector3 position, PlayOptions? options = null) => Engine.Play(this, cue, EmitterKind.Positioned, position, null, options);
  public PlayResult Play(string cue, Transform follow, PlayOptions? options = null) => Engine.Play(this, cue, EmitterKind.Attached, default, follow, options);
  public void StopAll(float fadeSeconds = 0) => Engine.StopLibrary(this, fadeSeconds);

  public void Dispose()
  {
    if (IsDisposed) return;
    // Before the kit is ready nothing can have been loaded, so the library is only marked
    // disposed.
    if (!AudioKit.Ready) { IsDisposed = true; return; } // nothing loaded, nothing to release
    // Off the main thread the dispose is queued. IsDisposed stays false until the queued dispose
    // runs on the main thread.
    if (Environment.CurrentManagedThreadId != AudioKit.MainThread) { Engine.QueueDispose(this); return; }
    // Set before DisposeLibrary so a re-entrant Dispose returns early.
    IsDisposed = true;
    Engine.DisposeLibrary(this);
  }

  public AudioSustain Sustain(string cue, Transform owner, PlayOptions? options = null, Func<bool>? keepWhile = null)
  {
    if (owner == null) throw new ArgumentNullException(nameof(owner));
    var sustain = new AudioSustain(this, cue, owner, options, keepWhile);
    // A gone owner or a disposed library yields an inactive sustain that plays nothing and is not
    // registered.
    if (ForgeCore.NativeObjects.Gone(owner) || IsDisposed) { sustain.IsActive = false; return sustain; }
    // Handle is null when the play was not accepted; the sustain is registered anyway.
    sustain.Voice = Play(cue, owner, options).Handle;
    Sustains.Add(sustain);
    return sustain;
  }

  public AudioVoice Voice(Transform anchor) => new(this, anchor ?? throw new ArgumentNullException(nameof(anchor)));
  public void Require(params string[] cues)
  {
    // A load error is checked before the loading state, so a failed library throws
    // InvalidDataException rather than the not-loaded error.
    if (Error is { } error) throw new InvalidDataException($"{Identity} sounds cannot load: {error}");
    if (!IsLoaded) throw new InvalidOperationException($"{Identity} sounds have not finished loading.");
    // Missing returns null when every cue is present.
    var missing = CueRequirement.Missing(Has, cues);
    if (missing is not null) throw new InvalidDataException($"{Identity} sounds missing from the audio folder or its cues.forge: {missing}");
  }

  /// <summary>
  /// Gain 0 with Prewarm set; one instance is shared by every library.
  /// </summary>
  private static readonly PlayOptions Silent = new() { Gain = 0, Prewarm = true };

  /// <summary>Bring this library's clips off disk while nothing is listening or watching,
  /// so the first real one does not pay the read mid-play.</summary>
  public bool Prewarm()
  {
    // True means there is nothing left to do: done, disposed or failed. False asks the caller to
    // try again later.
    if (IsDisposed || Error is not null) return true;
    if (!IsLoaded) return false;
    // Built once from the one-shot cues. ResetPrewarm clears it so the walk starts over.
    _prewarm ??= new(Identity, PrewarmProgress.OneShots(Cues.Values.Select(cue => cue.Definition)));
    var cue = _prewarm.Current;
    if (cue is null) return true;
    // Each call plays at most one cue, silently, on the listener's transform.
    var result = Play(cue, GameContext.Ear, Silent);
    // A ListenerUnavailable rejection waits and retries the same cue. Any other rejection gives up
    // on it.
    var step = result.Accepted || result.Status == PlayStatus.Throttled ? PrewarmStep.Prepared
      : result.Status == PlayStatus.Rejected && result.Error.Code == AudioError.ListenerUnavailable ? PrewarmStep.Wait : PrewarmStep.GaveUp;
    // The status name stands in when the failure carries no detail.
    var warning = _prewarm.Report(step, result.Error.Detail ?? result.Status.ToString());
    if (warning is not null) AudioLog.Report(AudioError.NotReady, warning);
    return _prewarm.Done;
  }

  internal void ResetPrewarm() => _prewarm = null;
  public PlayResult Play(string cue, GameObject? follow, PlayOptions? options = null) =>
    ForgeCore.NativeObjects.Gone(follow) ? Engine.TargetGone(this, cue) : Play(cue, follow!.transform, options);
  public AudioSustain Sustain(string cue, GameObject? owner, PlayOptions? options = null, Func<bool>? keepWhile = null) =>
    ForgeCore.NativeObjects.Gone(owner) ? new(this, cue, null, options, keepWhile) { IsActive = false } : Sustain(cue, owner!.transform, options, keepWhile);
}

public sealed class WeaponActionClaim : IDisposable // claims handle; dispose to release
{
  internal readonly Action<WeaponAction> Handler;
  internal ClaimBook<WeaponActionClaim>.Entry? Entry;
  internal bool HandlerFailed;
  public string ModId { get; }
  public Item Weapon { get; }
  public WeaponAction Kinds { get; }
  public int Priority { get; }
  /// <summary>
  /// Entry is read once, so the null check and Live see the same entry.
  /// </summary>
  public bool Active { get { var entry = Entry; return entry is not null && entry.Live; } }
  internal WeaponActionClaim(string modId, Item weapon, WeaponAction kinds, int priority, Action<WeaponAction> handler)
    { ModId = modId; Weapon = weapon; Kinds = kinds; Priority = priority; Handler = handler; }
  /// <summary>
  /// With no entry this does nothing.
  /// </summary>
  public void Dispose() { if (Entry is not null) WeaponActions.Book.Remove(Entry); }
}

public static class AudioKit
{
  public const string FolderName = "audio";
  internal static int MainThread;
  internal static bool Ready;
  /// <summary>
  /// True only while this kit is posting. RaiseGameEvent reads it to skip its own posts.
  /// </summary>
  internal static bool PostingOwn;

  /// <summary>Whether the caller is allowed to use Unity APIs right now.</summary>
  internal static bool OnMainThread => Ready && Environment.CurrentManagedThreadId == MainThread;

  /// <summary>Load a mod's sounds from <c>&lt;mod folder&gt;/audio</c>: its <c>cues.forge</c> and ogg files.</summary>
  [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
  public static AudioLibrary Load(string identity, string? folder = null)
  {
    if (folder is null)
    {
      // GetCallingAssembly must see the mod's frame, which is why Load is NoInlining. An assembly
      // loaded from bytes has an empty Location and leaves the folder as "".
      string assemblyPath = Assembly.GetCallingAssembly().Location;
      // For example, plugins/MyMod/MyMod.dll gives plugins/MyMod/audio.
      folder = string.IsNullOrEmpty(assemblyPath) ? "" : Path.Combine(Path.GetDirectoryName(assemblyPath)!, FolderName);
    }
    // 3600 is the longest clip accepted, in seconds, the same default the byte overloads use.
    return Assets.Load(identity, folder, null, null, null, 3600);
  }

  /// <summary>Load a mod's sounds straight from byte arrays, with no files on disk.
  /// <paramref name="files"/> holds the entry names <c>cues.forge</c> references, with their ogg bytes.</summary>
  [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
  public static AudioLibrary Load(string identity, string cues, IReadOnlyDictionary<string, string> files) =>
    Assets.Load(identity, "", files ?? throw new ArgumentNullException(nameof(files)), cues ?? throw new ArgumentNullException(nameof(cues)), null, 3600);

  /// <summary>Load a mod's sounds from byte arrays with its <c>cues.forge</c> text: <paramref name="cues"/>
  /// holds the text and <paramref name="clips"/> each file it references, keyed by that file name.</summary>
  [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
  public static AudioLibrary Load(string identity, string cues, IReadOnlyDictionary<string, byte[]> clips, double maxSeconds = 3600) =>
    Assets.Load(identity, "", null, cues ?? throw new ArgumentNullException(nameof(cues)), clips ?? throw new ArgumentNullException(nameof(clips)), maxSeconds);

  /// <summary>Check ogg bytes the way <see cref="Load"/> would, without keeping anything:
  /// null when they are a clip the kit plays, otherwise why they are not.</summary>
  public static AudioFailure? CheckClip(byte[] bytes, double maxSeconds = 3600) =>
    AssetValidation.Ogg(bytes ?? throw new ArgumentNullException(nameof(bytes)), maxSeconds) is { Success: false, Error: var error } ? error : null;

  /// <summary>Validate an audio library identity.</summary>
  internal static bool ValidIdentity(string identity) => identity is not null && identity.Length <= 100 &&
    global::System.Text.RegularExpressions.Regex.IsMatch(identity, "^[A-Za-z0-9][A-Za-z0-9_.-]*$");

  /// <summary>Claim a complete game-audio routing root. Transform descendants may have first-claim overrides only.</summary>
  public static BodySoundClaim ClaimBodySounds(string modId, GameObject root, BodySound kinds, Func<BodySound, Vector3, bool> handler, int priority = 0) =>
    BodySounds.Claim(modId, root, kinds, handler, priority);

  /// <summary>Claim a weapon's weapon-sound callback (fire, reload, mag eject). The same weapon serves every player, so every listener must be in step.</summary>
  public static WeaponActionClaim ClaimWeaponActions(string modId, Item weapon, WeaponAction kinds, Action<WeaponAction> handler, int priority = 0) =>
    WeaponActions.Claim(modId, weapon, kinds, handler, priority);

  /// <summary>Whether the game's own audio is currently silenced.</summary>
  private static bool _gameSilent;

  /// <summary>Silence (or restore) all audio the game plays normally - its own game settings audio bus, which is how the game mutes
  /// every sound its rig handles - so a library can replace it wholesale. Everything the mod plays is unaffected.</summary>
  public static void SilenceGame(bool silent)
  {
    // Repeating the current state does nothing.
    if (silent == _gameSilent) return;
    var master = CellSettingsManager.SettingsData?.Audio?.MasterVolume;
    // When settings are unreadable nothing changes and _gameSilent keeps its old value, so a later
    // call tries again.
    if (master is null) return;
    _gameSilent = silent;
    // Restoring reapplies the MasterVolume stored in settings data, not a remembered value.
    CellSettingsApply.ApplyMasterVolume(silent ? 0f : master.Value);
  }

  /// <summary>Post one of the game's own sound events from the main thread.</summary>
  public static bool PostGameEvent(uint eventId, Vector3 position)
  {
    if (eventId == 0) { AudioLog.Report(AudioError.InvalidOptions, "A game sound event needs a non-zero event ID."); return false; }
    if (!OnMainThread) { AudioLog.Report(AudioError.WrongThread, "PostGameEvent must be called on the Unity main thread after the kit started."); return false; }
    // The finally resets PostingOwn even when the post throws, so later game events are not hidden
    // from observers.
    try { PostingOwn = true; CellSound.Post(eventId, position); return true; }
    catch (Exception exception) { AudioLog.Report(AudioError.PlaybackFailed, $"Game sound event {eventId} could not be posted: {exception}"); return false; }
    finally { PostingOwn = false; }
  }

  /// <summary>Stop playing the game's own sound event, by its ID.</summary>
  public static bool StopGameEvent(uint eventId)
  {
    if (eventId == 0) { AudioLog.Report(AudioError.InvalidOptions, "A game sound event needs a non-zero event ID."); return false; }
    if (!OnMainThread) { AudioLog.Report(AudioError.WrongThread, "StopGameEvent must be called on the Unity main thread after the kit started."); return false; }
    // PostingOwn is not set here because a stop is not a posted event that observers see.
    try { AkSoundEngine.ExecuteActionOnEvent(eventId, AkActionOnEventType.AkActionOnEventType_Stop); return true; }
    catch (Exception exception) { AudioLog.Report(AudioError.PlaybackFailed, $"Game sound event {eventId} could not be stopped: {exception}"); return false; }
  }

  private sealed class GameEventWatch(Action<uint> observer) : IDisposable
  {
    private Action<uint>? _observer = observer;
    public void Dispose()
    {
      if (_observer is null) return;
      // Copy-on-write: a new array replaces the old one, so a RaiseGameEvent loop already running
      // keeps iterating the array it started with. List.Remove drops only the first match, so an
      // observer registered twice needs both watches disposed.
      var list = new List<Action<uint>>(_gameEventObservers); list.Remove(_observer);
      _gameEventObservers = list.ToArray(); _observer = null;
    }
  }

  /// <summary>
  /// Replaced wholesale on every add or remove, never mutated.
  /// </summary>
  private static Action<uint>[] _gameEventObservers = [];

  /// <summary>Watch the game's own sound events as they play - the ID Wwise is handed (the SAME AK.EVENTS ID
  /// a reserved event resolves to), so a mod that replaces a game sound hears which one went through.</summary>
  public static IDisposable? ObserveGameEvents(Action<uint> observer)
  {
    if (observer is null) throw new ArgumentNullException(nameof(observer));
    if (!OnMainThread) { AudioLog.Report(AudioError.WrongThread, "ObserveGameEvents must be called on the Unity main thread after the kit started."); return null; }
    // Same copy-on-write rule as the watch's Dispose: the array is replaced, never changed in
    // place.
    _gameEventObservers = [.. _gameEventObservers, observer];
    Plugin.InstallHooks(HookGroup.Reserved); // the hook the game path already goes through
    return new GameEventWatch(observer);
  }

  /// <summary>Fan out a game sound event to the observers - except ones this mod posts itself.</summary>
  internal static void RaiseGameEvent(uint eventId)
  {
    // Posts made by this kit set PostingOwn, so observers hear only the game's own events.
    if (PostingOwn) return;
    foreach (var observer in _gameEventObservers)
      try { observer(eventId); } catch (Exception exception) { AudioLog.Report(AudioError.CallbackFailed, $"A game sound event observer failed: {exception}"); }
  }

  /// <summary>Post one of the game's own sound events from the main thread, by the name
  /// AK.EVENTS gives it (the same name the game rig resolves).</summary>
  public static bool PostGameEvent(string eventName, Vector3 position)
  {
    // The thread is checked before the lookup, so an off-thread caller gets WrongThread rather
    // than a lookup report.
    if (!OnMainThread) { AudioLog.Report(AudioError.WrongThread, "PostGameEvent must be called on the Unity main thread after the kit started."); return false; }
    return TryGameEventId(eventName, out uint id) && PostGameEvent(id, position);
  }

  /// <summary>Resolve a game sound event's ID by name, through the game's own AK.EVENTS table
  /// (the same table the rig resolves its events from). False when the name is not a game event.</summary>
  public static bool TryGameEventId(string eventName, out uint id)
  {
    // A null or empty name fails with id 0.
    if (string.IsNullOrEmpty(eventName)) { id = 0; AudioLog.Report(AudioError.InvalidOptions, "A game sound event needs a name."); return false; }
    return LookUpGameEvent(eventName, out id, quiet: false);
  }

  /// <summary>Whether a name is one of the game's sound events, resolved without reporting a miss.</summary>
  public static bool HasGameEvent(string eventName, out uint id)
  {
    // quiet suppresses only the not-found report. A failure to read the table is still reported.
    id = 0;
    return !string.IsNullOrEmpty(eventName) && LookUpGameEvent(eventName, out id, quiet: true);
  }

  /// <summary>The game's own AK.EVENTS table (Il2Cpp-bound constants on the owned object type).</summary>
  private static readonly Dictionary<string, uint> GameEventIds = new(StringComparer.OrdinalIgnoreCase);
  /// <summary>
  /// Only hits are cached, and keys are case-insensitive. A miss runs reflection again on every
  /// call.
  /// </summary>
  private static bool LookUpGameEvent(string eventName, out uint id, bool quiet)
  {
    if (GameEventIds.TryGetValue(eventName, out id)) return true;
    try
    {
      Type table = typeof(AK.EVENTS);
      // The static property is tried first, then a static field of the same name, ignoring case.
      object? value = table.GetProperty(eventName, BindingFlags.Static | BindingFlags.Public | BindingFlags.IgnoreCase)?.GetValue(null)
                   ?? table.GetField(eventName, BindingFlags.Static | BindingFlags.Public | BindingFlags.IgnoreCase)?.GetValue(null);
      if (value is null) { if (!quiet) AudioLog.Report(AudioError.CueNotFound, $"The game has no sound event named '{eventName}' (AK.EVENTS)."); return false; }
      // Convert.ToUInt32 throws for negative or out-of-range values; the catch reports that as
      // LoadFailed.
      id = Convert.ToUInt32(value);
    }
    catch (Exception exception) { AudioLog.Report(AudioError.LoadFailed, $"The game sound event '{eventName}' could not be read: {exception}"); return false; }
    GameEventIds[eventName] = id;
    return true;
  }

  /// <summary>Post one of the game's own sound events as an emitter this mod owns. Wwise keeps
  /// a game object's handle registered until it has released every voice that was ever on it,
  /// and the engine keeps every tail one (plus one per source that triggered the event): never
  /// posting on a game name's own singleton keeps one tail's release from cancelling another.</summary>
  private static PointSoundPool Points => _points ??= new();
  /// <summary>
  /// Created on first play. ClearGameSoundPoints uses _points? so clearing before any play creates
  /// nothing.
  /// </summary>
  private static PointSoundPool? _points;

  /// <summary>Switch copies sharing one emitter converge on the newest one's switch value: never more than this live at once.</summary>
  private const int SwitchedCapacity = 8;
  private static readonly Queue<CellSoundPlayer> Switched = new();

  /// <summary>Hand every pooled point emitter back - levels reuse them, so their tails must be cut first.</summary>
  internal static void SubscribeGameSounds()
  {
    ForgeCore.GameEvents.LevelEnded += ClearGameSoundPoints;
    ForgeCore.GameEvents.CheckpointReloaded += ClearGameSoundPoints;
  }

  private static bool CanPlayGameEvent(string call, uint eventId)
  {
    if (eventId == 0) { AudioLog.Report(AudioError.InvalidOptions, "A game sound event needs a non-zero event ID."); return false; }
    if (!OnMainThread) { AudioLog.Report(AudioError.WrongThread, $"{call} must be called on the Unity main thread after the kit started."); return false; }
    return true;
  }

  /// <summary>Wrap the emitter ids a game sound event posted: 0 (an id that was never looked up,
  /// say) is a rejected post, so it releases its leg instead of pinning a dead event to watch.</summary>
  private static GameSoundHandle? Played(uint eventId, params uint[] ids)
  {
    // One zero id marks the whole post as refused. Every leg that did post is stopped, so a
    // partial multi-point play leaves nothing sounding. For example, ids {17, 0, 42} stops 17 and
    // 42 and returns null.
    if (Array.IndexOf(ids, 0u) >= 0)
    {
      foreach (uint id in ids) if (id != 0) AkSoundEngine.StopPlayingID(id);
      AudioLog.Report(AudioError.VoiceFailed, $"Game sound event {eventId} posted nothing (the game refused the event).");
      return null;
    }
    return new GameSoundHandle(ids);
  }

  /// <summary>Play one of the game's own sound events as this mod's own voice: its own Wwise
  /// emitter at the position, so the rolloff, attenuation and game switch/state values apply.</summary>
  public static GameSoundHandle? PlayGameEvent(uint eventId, Vector3 position)
  {
    if (!CanPlayGameEvent("PlayGameEvent", eventId)) return null;
    try { PostingOwn = true; return Played(eventId, Points.Play(eventId, position)); }
    catch (Exception exception) { AudioLog.Report(AudioError.PlaybackFailed, $"Game sound event {eventId} could not be played: {exception}"); return null; }
    finally { PostingOwn = false; }
  }

  /// <summary>Post one of the game's own sound events on a dedicated emitter this mod owns, to
  /// play once with a switch value. Meant for events whose renderer writes the switch from its
  /// own state and happens to post one: giving the mod its own id means a renderer-driven write
  /// on that event can never overtake it, and the emitter's switch state survives the write.</summary>
  public static bool PostGameEvent(uint eventId, Vector3 position, uint switchGroup, uint switchValue)
  {
    if (!CanPlayGameEvent("PostGameEvent", eventId)) return false;
    try
    {
      PostingOwn = true;
      // With eight copies live, the ninth post recycles the oldest first.
      if (Switched.Count >= SwitchedCapacity) Switched.Dequeue().Recycle(); //a reused copy keeps sounding and follows the newest copy's switch
      CellSoundPlayer player = new(position);
      // Queued before posting, so a refused post still holds one of the eight slots until it is
      // recycled.
      Switched.Enqueue(player);
      // The switch is set before Post so the event starts with this value.
      player.SetSwitch(switchGroup, switchValue);
      return player.Post(eventId, position) != 0; //0: the game refused the event, so there is no clip
    }
    catch (Exception exception) { AudioLog.Report(AudioError.PlaybackFailed, $"Game sound event {eventId} could not be posted with a switch: {exception}"); return false; }
    finally { PostingOwn = false; }
  }

  /// <summary>Play one of the game's own sound events as this mod's own voice at several points
  /// (one per supplied position).</summary>
  public static GameSoundHandle? PlayGameEvent(uint eventId, IReadOnlyList<Vector3> positions)
  {
    if (!CanPlayGameEvent("PlayGameEvent", eventId)) return null;
    // A null or empty list is refused before anything is posted.
    if (positions is null || positions.Count == 0)
    { AudioLog.Report(AudioError.InvalidOptions, "A game sound event played at points needs at least one point."); return null; }
    // Allocated outside the try so the catch can stop the legs already posted. Slots never reached
    // stay 0 and are skipped.
    var ids = new uint[positions.Count];
    try
    {
      PostingOwn = true;
      for (int i = 0; i < ids.Length; i++) ids[i] = Points.Play(eventId, positions[i]);
      return Played(eventId, ids);
    }
    catch (Exception exception)
    { foreach (uint id in ids) if (id != 0) AkSoundEngine.StopPlayingID(id); AudioLog.Report(AudioError.PlaybackFailed, $"Game sound event {eventId} could not be played: {exception}"); return null; }
    finally { PostingOwn = false; }
  }

  /// <summary>Play one of the game's own sound events as this mod's own global, un-positioned voice (button clicks, level boot, pause, music stings).</summary>
  public static GameSoundHandle? PlayGameEvent(uint eventId)
  {
    if (!CanPlayGameEvent("PlayGameEvent", eventId)) return null;
    try { PostingOwn = true; return Played(eventId, Points.PlayGlobal(eventId)); }
    catch (Exception exception) { AudioLog.Report(AudioError.PlaybackFailed, $"Game sound event {eventId} could not be played: {exception}"); return null; }
    finally { PostingOwn = false; }
  }

  /// <summary>Play one of the game's own sound events as this mod's own voice following a game object (its Wwise emitter rides the object).</summary>
  public static GameSoundHandle? PlayGameEvent(uint eventId, GameObject target)
  {
    if (!CanPlayGameEvent("PlayGameEvent", eventId)) return null;
    if (target == null) { AudioLog.Report(AudioError.InvalidOptions, "A followed game sound event needs a target object."); return null; }
    try
    {
      PostingOwn = true;
      // Wwise needs an AkGameObj on the target to post there. The component stays on the object
      // after the sound ends.
      if (target.GetComponent<AkGameObj>() == null) target.AddComponent<AkGameObj>();
      return Played(eventId, AkSoundEngine.PostEvent(eventId, target));
    }
    catch (Exception exception) { AudioLog.Report(AudioError.PlaybackFailed, $"Game sound event {eventId} could not be played on its target object: {exception}"); return null; }
    finally { PostingOwn = false; }
  }

  /// <summary>The game's event of this name as this mod's own voice at a position.</summary>
  public static GameSoundHandle? PlayGameEvent(string eventName, Vector3 position)
  {
    // Off the main thread this returns null without a report, unlike the string PostGameEvent.
    if (!OnMainThread || !TryGameEventId(eventName, out uint id)) return null;
    return PlayGameEvent(id, position);
  }

  /// <summary>The game's event of this name as this mod's own voice following a game object.</summary>
  public static GameSoundHandle? PlayGameEvent(string eventName, GameObject target)
  {
    if (!OnMainThread || !TryGameEventId(eventName, out uint id)) return null;
    return PlayGameEvent(id, target);
  }

  /// <summary>Post a game stop event on the game's emitters at the points this mod played one of its sounds at - the game stops its own
  /// sounds through an emitter it worked out one way, so posting it anywhere else cuts the sound's tail short instead of its looping root.</summary>
  public static int StopGameEventAtPoints(uint stopEventId)
  {
    // -1 means the call was refused or failed.
    if (!CanPlayGameEvent("StopGameEventAtPoints", stopEventId)) return -1;
    try { PostingOwn = true; return Points.Stop(stopEventId); }
    catch (Exception exception) { AudioLog.Report(AudioError.PlaybackFailed, $"Game sound stop event {stopEventId} could not be posted at the points: {exception}"); return -1; }
    finally { PostingOwn = false; }
  }

  /// <summary>Gives the pooled Wwise emitters back (their engine tails cut first). Runs on every
  /// level or checkpoint reload, so every mod-played game sound must be able to replay afterwards.</summary>
  public static void ClearGameSoundPoints()
  {
    // A failure in the pool is logged, and the switched emitters are still recycled.
    try { _points?.Clear(); }
    catch (Exception exception) { AudioLog.Report(AudioError.PlaybackFailed, $"The game sound point emitters could not be given back: {exception}"); }
    // Dequeue runs before Recycle, so an emitter that throws is dropped and the loop still ends.
    while (Switched.Count > 0)
      try { Switched.Dequeue().Recycle(); }
      catch (Exception exception) { AudioLog.Report(AudioError.PlaybackFailed, $"A switched game sound emitter could not be given back: {exception}"); }
  }
  /// <summary>Take over a game sound event's exclusive id.</summary>
  public static uint ReserveGameEvent(string modId, Action<uint, nint, Vector3, bool> handler) => ReservedEvents.Reserve(modId, handler);

  /// <summary>Resolve which dimension a world position belongs to, for mods that emit into every
  /// loaded dimension at once: the local player's dimension only when that dimension's volume
  /// region actually holds the point, otherwise the first dimension whose region does.</summary>
  public static int DimensionAt(Vector3 position, bool preferLocalPlayer = false) => GameContext.DimensionAt(position, preferLocalPlayer);
}
