using AIGraph;
using Agents;
using Player;
using UnityEngine;

namespace ForgeCore;

/// <summary>Something a player is about to receive: what kind, by which receiver, how much
/// and from whom.</summary>
public readonly record struct PlayerReceive(
    PlayerReceiveKind Kind,
    Dam_PlayerDamageBase Receiver,
    float Amount,
    pAgent Source);

/// <summary>A step of a sentry gun, with the player it concerns.</summary>
public readonly record struct SentryCall(SentryGunInstance Sentry, SentryStep Step, PlayerAgent Actor);
