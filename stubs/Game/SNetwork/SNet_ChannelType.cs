// Stand-in for the game's SNet_ChannelType, written from ForgeCore's callers.
namespace SNetwork;

/// <summary>The game's message channels: order-critical ones arrive in order, the others may not.</summary>
public enum SNet_ChannelType
{
    GameOrderCritical,
    GameNonCritical,
    GameNotification,
}
