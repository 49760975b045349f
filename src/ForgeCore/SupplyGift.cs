using Player;

namespace ForgeCore;

/// <summary>One resupply that one player gave another, as the game applied it.</summary>
/// <param name="Giver">The player who gave it. Native object; read it inside the handler.</param>
/// <param name="Receiver">The player who received it. Native object; read it inside the handler.</param>
/// <param name="Kind">What was given.</param>
/// <param name="Amount">The fraction given, as the game passed it; for ammunition the largest of its fractions.</param>
public readonly record struct SupplyGift(PlayerAgent Giver, PlayerAgent Receiver, SupplyKind Kind, float Amount);
