using ForgeCore;
using SNetwork;
using UnityEngine;

namespace ForgeUI;

/// <summary>The half of <see cref="Resupply"/> that records who gave it.</summary>
public readonly partial struct Resupply
{
    internal Resupply(ResupplyKind kind, float amount, SNet_Player? giver, float at)
    {
        Kind = kind;
        Amount = amount;
        Giver = giver;
        At = at;
        GiverIsLocal = giver != null && giver.IsLocal;
        GiverName = giver != null ? giver.NickName ?? "" : "";
        // The giver's own slot colour; white when the giver holds no slot.
        var slot = giver != null ? giver.PlayerSlotIndex() : -1;
        GiverColour = slot >= 0 ? UIKit.PlayerColour(slot) : Color.white;
    }
}

/// <summary>The half of <see cref="GameResupplies"/> that hears a player give another a pack.</summary>
public sealed partial class GameResupplies
{
    /// <summary>
    /// A player gave another health, ammunition or disinfection. Only gifts to the local player
    /// count. An ammunition gift notes its giver, so the ammunition that arrives within
    /// <see cref="GiftWindow"/> seconds is listed under their name; a medical gift is listed at once.
    /// </summary>
    internal void Given(SupplyGift gift)
    {
        var receiver = gift.Receiver;
        if (receiver == null || receiver.WasCollected) return;
        var local = Players.Local;
        if (local == null || local.WasCollected || receiver.Pointer != local.Pointer) return;
        var giver = gift.Giver != null && !gift.Giver.WasCollected ? gift.Giver.Owner : null;
        switch (gift.Kind)
        {
            case SupplyKind.Ammunition:
                _ammoGiver = giver;
                _ammoGiverAt = Frame.UnscaledTime;
                break;
            default:
                if (gift.Amount > 0f) Add(ResupplyKind.Medi, gift.Amount, giver);
                break;
        }
    }
}
