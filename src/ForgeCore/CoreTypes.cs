/*
 * Shared contracts for the core: enums for outcomes, refusals, states and hook sections, a
 * named-channel network transport interface, observer and recording-provider interfaces, and a
 * per-button input state struct. Several enums are byte-backed, so a value takes one byte wherever
 * it is stored. Each enum's first member is 0 and therefore its default, so a zeroed field reads
 * as World, Off, Answered, Reliable, Idle, Missing or None, depending on its type.
 */
using System;
using UnityEngine;

namespace ForgeCore;

public enum AnchorKind : byte { World, Player, Enemy }
public enum BlastLine { FromFloor, FromBurst }
internal enum ByRefKind { Output, Direct, ValueRead }
public enum ContentMatch : byte { Unknown, Shared, Mismatched, OnlyHere, OnlyThere }
public enum DataBlockResult { Free, Added, AlreadyAdded, Conflict, ReadbackFailed, AuditFailed, AlreadyLoaded }
public enum EnemyAlert : byte { Off, Sleeping, Awake, Hunting }

/// <summary>
/// Members are numbered by position from 0. Adding one anywhere but the end renumbers every member
/// after it.
/// </summary>
public enum HookSection
{
    TickAdvance, TickLifecycle, TickNetwork, EnemyDamagePrefix, EnemyDamagePostfix, EnemyBehaviorTargets,
    EnemyTagTargets, WeaponUpdate, SentryFireMaster, RuntimeFixedFrame, RuntimeDiagnosticsPoll, PlayerFrame,
    PlayerLanguageFrame, PlayerKeyPoll, PlayerActionLockFrame, EnemyFrame, EnemyPhasePoll, WeaponMeleeCharge,
    WeaponAim, WeaponProjectilePump, WeaponScanner, WeaponUsePoll, TriggerFieldRefresh, PlayerBotRoster,
    MapFrame, DevelopmentFrame, DevelopmentDiagnostics, DevelopmentMaterials, DevelopmentSeeds,
    DevelopmentModelProbe, DevelopmentGuideCapture, DevelopmentCapturePump, DevelopmentRecorderPump,
    DevelopmentTraceBegin, DevelopmentTraceComplete, DevelopmentObservationBegin, DevelopmentObservationComplete,
    DevelopmentPackTest, DevelopmentExperiment, RuntimeLogWrite, DevelopmentCollector, DevelopmentObserver,
    PlayerActionLifecycle, PlayerModifierLifecycle, EnemyGlueLifecycle, EnemyTickPump, WeaponLifecycle,
    MapClockFrame
}

public enum HookDispatch { Delivered, NoSubscribers, WorldEpochStale }

/// <summary>
/// Messages are keyed by a string name. A handler registered under a name is called with a 64-bit
/// id and the payload, and each Send passes the name, payload, target id and delivery mode.
/// </summary>
internal interface INetTransport
{
    void Register(string name, Action<ulong, byte[]> receive);
    void Send(string name, byte[] data, ulong to, NetDelivery delivery);
    /// <summary>
    /// Typed messages are limited to unmanaged structs so they have a fixed binary layout; other
    /// payloads go through the byte-array overloads. A target of 0 sends to everyone.
    /// </summary>
    void Register<T>(string name, Action<ulong, T> receive) where T : unmanaged;
    void RegisterBytes(string name, Action<ulong, byte[]> receive);
    void Send<T>(string name, T message, ulong to, NetDelivery delivery) where T : unmanaged;
    void SendBytes(string name, byte[] data, ulong to, NetDelivery delivery);
    ulong Local { get; }
    ulong Host { get; }
    int Others(ulong[] into);
    bool IsHuman(ulong lookup);
}

public interface IRecordingProvider
{
    GameObject Find(string key);
    bool Apply(string key, string value);
    void Placed(string key);
}

public interface IShownObserver
{
    /// <summary>
    /// Effect, Sound, Model and Pose take their structs as in parameters, a read-only reference, so
    /// an implementation cannot assign to the caller's value.
    /// </summary>
    void Effect(in ShownEffect effect);
    void Sound(in ShownSound sound);
    void SoundEnded(long loop);
    void Model(in ShownModel model);
    void Pose(in ShownPose pose);
    void Tracked(int name, GameObject body);
    void StateChanged(int name, string value);
}

/// <summary>
/// This is a mutable struct of three flags and four frame counters. A copy read out of an array or
/// field is independent of the stored one, so any change has to be written back.
/// </summary>
public struct InputButtonState
{
    public bool Held, DownPending, UpPending;
    public int PressFrame, ReleaseFrame, DownQueryFrame, UpQueryFrame;
}

public enum InteractionSwitch { CameraRay, SphereCheck, Ladder }
public enum ItemSpawnRefusal { None, NotReady, ModeMissing, ResultUnavailable }
public enum NetAnswerStatus : byte { Answered, AlreadyRan, TimedOut, Left, WorldChanged }
/// <summary>
/// Reliable is 0, so a NetDelivery left at its default is reliable.
/// </summary>
public enum NetDelivery : byte { Reliable, Lossy }
internal enum NetScope : byte { Session, World, Checkpoint }
public enum NetWorldReason : byte { None, Session, Build, Cleanup, Host, Checkpoint, Request }

/// <summary>
/// The 18 members take values 0 to 17 in declared order within one byte. Inserting a member
/// mid-list shifts every later stored value.
/// </summary>
public enum PlayerMotion : byte
{
    Stand, Crouch, Run, Jump, Fall, Land, Stunned, Downed, ClimbLadder, OnTerminal, Melee, Empty,
    GrabbedByTrap, GrabbedByTank, Testing, InElevator, GrabbedByPouncer, StandStill
}

public enum PlayerReceiveKind { Bullet, Melee, Explosion, TentacleAttack, ShooterProjectile, Fall }
public enum SentryStep { GearSpawnComplete, PickUp, SyncedPickup, Despawn, Destroy, BackpackCleanup, CleanUp }
public enum ShownKind : byte { Play, Line, Hold, HeldLine, Release, Beam, Trail, Decal, BeamHide, TrailStop }
public enum ShownModelKind : byte { Spawned, Hidden, Shown, Follows }
public enum ShownPlace : byte { TwoD, World, Attached }
public enum ShownPoseKind : byte { Start, Stop }
public enum SoloDropRefusal { None, RundownMissing, LevelMissing, NoBots }
public enum SoloDropState { Idle, Menu, Lobby, Select, Ready, Requested, InLevel, Failed, Leaving, Left }
public enum SpawnRefusal { None, EnemyTypeMissing, ArenaMissing }
public enum StoreStatus { Missing, Read, Corrupt }
public enum SupplyKind : byte { Health, Ammunition, Disinfection }
public enum WarpMode { Synced, Local }
public enum WarpRefusal { None, NoAgent, NotHost, NotLocal, NotAlive, State, Dimension, Faulted }
