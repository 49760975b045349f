using Agents;
using Player;

namespace ForgeCore;

/// <summary>Which receive shape the read came from.</summary>
public enum PlayerReceiveKind
{
    /// <summary>ReceiveSelfDamage, the environment and fall shape.</summary>
    SelfDamage,
    /// <summary>ReceiveExplosionDamage.</summary>
    Explosion,
    /// <summary>ReceiveMeleeDamage, the source being the attacking body.</summary>
    Melee,
    /// <summary>ReceiveBulletDamage, the source being the firing player body.</summary>
    Bullet
}

/// <summary>One receive's incoming amount and its source body.</summary>
public readonly record struct PlayerReceive(
    PlayerReceiveKind Kind,
    Dam_PlayerDamageBase Receiver,
    float Amount,
    pAgent Source);

/// <summary>The commands one sentry uplink call may apply.</summary>
public enum SentryStep
{
    /// <summary>Refill the payload and ammo.</summary>
    Rearm,
    /// <summary>Rebuild a destroyed tripod in place, then rearm.</summary>
    Repair
}

/// <summary>One sentry uplink call as the game names it.</summary>
public readonly record struct SentryCall(
    SentryGunInstance Sentry,
    SentryStep Step,
    PlayerAgent Actor);
