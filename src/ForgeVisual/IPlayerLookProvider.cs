using UnityEngine;

namespace ForgeVisual;

/// <summary>What serves player looks (<see cref="PlayerLooks.Provide"/>): a player's look as data,
/// and that data worn on a body.</summary>
public interface IPlayerLookProvider
{
    /// <summary>The player's look as data, or null for the library's default.</summary>
    byte[]? Describe(SNetwork.SNet_Player player);

    /// <summary>Wears a look's data on a body; null when there is nothing to wear.</summary>
    ILookDress? Dress(byte[] data, Animator body);
}
