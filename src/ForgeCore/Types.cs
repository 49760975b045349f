/*
 * Declares the shared enumerations. Three are byte-backed and the rest use int. Each starts at
 * zero with its first member, so a default or zeroed value reads as that member.
 */
namespace ForgeCore;

public enum EnemyAlert : byte
{
    Off,
    Sleeping,
    Awake,
    Hunting,
}

public enum ContentMatch : byte
{
    Unknown,
    Shared,
    Mismatched,
    OnlyHere,
    OnlyThere,
}

public enum DataBlockResult
{
    Free,
    Added,
    AlreadyAdded,
    Conflict,
    ReadbackFailed,
}

public enum GearAssetStatus
{
    Ready,
    Loading,
    Failed,
}

public enum BlastLine
{
    FromFloor,
    FromBurst,
}

public enum AnchorKind : byte
{
    World,
    Player,
    Enemy,
}

public enum HookDispatch
{
    Delivered,
    NoSubscribers,
    WorldEpochStale,
}

internal enum ByRefKind
{
    Output,
    Direct,
    ValueRead,
}
