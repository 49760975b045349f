/*
 * Shared enumerations for the audio side: error codes, outcomes of a play attempt, playback states
 * and end reasons, plus internal choices for admission, placement, voice groups, hooks, prewarming
 * and listener handling. WeaponAction and BodySound are flag sets, and the rest are plain values.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json;

namespace ForgeAudio;

internal enum AudioCategory { Ui, Weapon, Explosion, Debris, Ambience, Voice, Vehicle, Device, Music }
public enum AudioError
{
    /// <summary>
    /// None is declared first, so it equals 0 and is what default(AudioError) holds; an unset error
    /// field therefore reads as no error.
    /// </summary>
    None, InvalidSettings, InvalidSource, PathOutsideRoot, UnsupportedCodec, DecodeFailed, AssetLimit,
    InvalidIdentity, DuplicateLibrary, NotReady, LibraryDisposed, CueNotFound, WrongThread, InvalidOptions,
    ListenerUnavailable, TargetDestroyed, VoiceLimit, EnvironmentUnavailable, CallbackFailed,
    DeviceChanged, Cancelled, VoiceFailed, EventHostDisabled, LoadFailed, PlaybackFailed
}
/// <summary>
/// Failed is 0, so a PlayStatus that was never assigned reads as a failed play rather than a played
/// one.
/// </summary>
public enum PlayStatus { Failed, Played, Virtualized, DistanceCulled, BudgetRejected, Throttled, Rejected }
public enum PlaybackState { Playing, Virtualized, Fading, Ended }
public enum EndReason { Completed, Stopped, Stolen, TargetDestroyed, LevelExit, CheckpointReload, LibraryDisposed, DeviceChanged, Failed, PluginUnloaded, Replaced, PushedOut }
internal enum CategoryAdmission { Room, PushOut, Refuse }
internal enum EmitterKind { TwoD, Positioned, Attached }
internal enum Place { Auto, TwoD, World, Follow }
internal enum ControlKind { Stop, Gain }
internal enum VoiceGroup { General, Dialogue, Warning, EnvironmentLoop }
[Flags]
public enum WeaponAction { ReloadStart = 1, ReloadDone = 2, DryFire = 4 } // bit values: callers OR them
[Flags]
public enum BodySound { Footstep = 1, Movement = 2 } // ditto

internal enum HookGroup { Body, Weapon, Reserved }
internal enum OneShotState { Playing, Completed, Stalled }
internal enum PrewarmStep { Started, Waiting, Refused, Prepared, Wait, GaveUp }
internal enum FieldKind { Integer, Number, Range, Flag, Choice, Name, List, Group }
internal enum ListenerDecision { Unavailable, ReuseExternal, KeepOwned, CreateOwned }
