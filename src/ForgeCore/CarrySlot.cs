namespace ForgeCore;

/// <summary>The local player's carried item on the back: whether it is wielded or on the back, swapping it between the back and the hands, dropping it when the
/// player falls, and showing a remote player's carried item on their back.</summary>
public static class CarrySlot
{
    /// <summary>What the last reading found: true while the carried item is wielded, false while it is on the back, null when nothing is carried.</summary>
    public static bool? InHands { get; private set; }

    /// <summary>Whether the carried item is still to be put back into the hands; tried again each frame until it is.</summary>
    public static bool Pending { get; private set; }

    /// <summary>One frame's reading of the local player: what is carried, and the last slot wielded other than the back.</summary>
    public static void Track(Player.PlayerAgent agent)
    {
        var inv = agent.Inventory;
        var backpack = Player.PlayerBackpackManager.LocalBackpack;
        if (inv == null || backpack == null)
        {
            InHands = null;
            return;
        }

        var wielded = inv.WieldedSlot;
        // The back slot is never remembered as the hand slot, so toggling off the carried item
        // always goes to a hand slot.
        if (wielded != SlotBack)
        {
            _hand = wielded;
        }

        InHands = !HasItem(backpack, SlotBack) ? null : wielded == SlotBack;
    }

    /// <summary>Swaps what is wielded: the carried item when something else is in the hands, else the slot last wielded, else the first hand slot holding an item.</summary>
    public static void Toggle(Player.PlayerAgent agent, float now)
    {
        var inv = agent.Inventory;
        var backpack = Player.PlayerBackpackManager.LocalBackpack;
        // Toggling is paced by the same 0.5 s wait as give-back, and does nothing when nothing
        // loaded is carried.
        if (inv == null || backpack == null || now < _askAgainAt || !HasItem(backpack, SlotBack))
        {
            return;
        }

        if (inv.WieldedSlot != SlotBack)
        {
            Wield(agent, SlotBack, now);
        }
        else if (HasItem(backpack, _hand))
        {
            Wield(agent, _hand, now);
        }
        else
        {
            foreach (var slot in Hands)
            {
                if (HasItem(backpack, slot))
                {
                    Wield(agent, slot, now);
                    break;
                }
            }
        }
    }

    /// <summary>Whether the carried item is on the back: something is carried and it is not what the agent wields.</summary>
    public static bool OnBack(Player.PlayerAgent agent)
        => agent != null && Player.PlayerBackpackManager.LocalBackpack is { } backpack
        && agent.Inventory is { } inv && inv.WieldedSlot != SlotBack && HasItem(backpack, SlotBack);

    /// <summary>Whether an inventory is the local player's, by reference.</summary>
    public static bool IsLocal(PlayerInventoryBase inventory)
    {
        if (Players.Local?.Inventory is { } local)
        {
            // Compared by native pointer, because two managed wrappers of the same game object are
            // not the same reference.
            return local.Pointer == inventory.Pointer;
        }

        return false;
    }

    /// <summary>Marks that the carried item should be put back into the hands — tried at each settle until it is, under the same pacing the toggle uses.</summary>
    public static void GiveBack()
    {
        InHands = null;
        Pending = true;
        // Resetting the wait lets the first give-back attempt happen at the very next settle.
        _askAgainAt = 0f;
    }

    /// <summary>Settle once a frame: a pending give-back asks to wield the carried item until it is wielded, the player is down or nothing is carried. Inert without a pending give-back.</summary>
    public static void Settle(float now)
    {
        if (!Pending)
        {
            return;
        }

        var agent = Players.Local;
        var backpack = Player.PlayerBackpackManager.LocalBackpack;
        if (agent == null || agent.WasCollected || backpack == null || agent.Inventory == null)
        {
            Pending = false;
            return;
        }

        // Any of these ends the give-back: it succeeded, became impossible, or the item was
        // dropped instead.
        if (DropIfFallen(agent, now) || !agent.Alive || !HasItem(backpack, SlotBack) || agent.Inventory.WieldedSlot == SlotBack)
        {
            Pending = false;
        }
        else if (now >= _askAgainAt)
        {
            Wield(agent, SlotBack, now);
        }
    }

    /// <summary>Drops the carried item from the back through the game's own drop, where the agent stands, when the agent is dead or grabbed by a pouncer. Returns whether it dropped.</summary>
    public static bool DropIfFallen(Player.PlayerAgent agent, float now)
    {
        // No drop during or in the frame of a checkpoint reload, and at most one drop request a
        // second.
        if (now < _dropAgainAt || !Checkpoint.Settled || !OnBack(agent))
        {
            return false;
        }

        var grabbed = agent.Alive && Players.Motion(agent) == PlayerMotion.GrabbedByPouncer;
        if (!(!agent.Alive || grabbed) || !Player.PlayerBackpackManager.LocalBackpack.TryGetBackpackItem(SlotBack, out var held) || held?.Instance == null)
        {
            return false;
        }

        // Set before asking the game to drop, so repeat calls within the next second do nothing
        // while the drop goes through.
        _dropAgainAt = now + 1f;
        Player.PlayerBackpackManager.WantToDropItem_Local(held.Instance.Get_pItemData(), agent.Position, agent.transform.rotation, true);
        return true;
    }

    /// <summary>The id of the item the agent's owner carries, or zero when nothing loaded is carried or the owner has no backpack.</summary>
    public static uint ItemId(Player.PlayerAgent agent)
    {
        if (agent.Owner != null && Player.PlayerBackpackManager.TryGetBackpack(agent.Owner, out var backpack))
        {
            return backpack is { } pb && pb.TryGetBackpackItem(SlotBack, out var item) && item is { IsLoaded: true } ? item.ItemID : 0u;
        }

        return 0u;
    }

    /// <summary>Puts a remote player's carried item on display on their back when it is neither wielded nor shown. Cheap when there is nothing to do.</summary>
    public static void ShowOnBack(Player.PlayerAgent agent)
    {
        if (agent.IsLocallyOwned || agent.Owner == null || agent.Inventory == null)
        {
            return;
        }

        if (agent.Inventory.TryCast<PlayerInventorySynced>() is not { } synced || synced.WieldedSlot == SlotBack)
        {
            return;
        }

        if (Player.PlayerBackpackManager.TryGetBackpack(agent.Owner, out var backpack) && backpack is { } pb && pb.TryGetBackpackItem(SlotBack, out var item) && item is { IsLoaded: true } && item.Instance != null)
        {
            // Placing is redone only when the item is hidden, which keeps the per-frame call
            // cheap.
            if (!item.Instance.gameObject.activeSelf)
            {
                synced.PlaceAllBackpackItems();
            }
        }
    }

    /// <summary>Sets how long a carry item's pickup must be held before it is taken. False when the item has no timed pickup interact.</summary>
    public static bool SetPickupHold(Item item, float seconds)
    {
        // Only items with a timed pickup interact are changed.
        if (item.TryCast<CarryItemPickup_Core>()?.m_interactComp?.TryCast<Interact_Timed>() is not { } interact)
        {
            return false;
        }

        // The hold time is kept at 0.01 s or more; zero or negative input becomes that floor.
        interact.InteractDuration = UnityEngine.Mathf.Max(seconds, 0.01f);
        return true;
    }

    private const Player.InventorySlot SlotBack = Player.InventorySlot.InLevelCarry;

    // The hand slots the toggle falls back to, in order.
    private static readonly Player.InventorySlot[] Hands = { Player.InventorySlot.GearStandard, Player.InventorySlot.GearSpecial, Player.InventorySlot.GearClass, Player.InventorySlot.GearMelee };

    private static bool HasItem(Player.PlayerBackpack backpack, Player.InventorySlot slot)
        => backpack.TryGetBackpackItem(slot, out var item) && item is { IsLoaded: true };

    private static void Wield(Player.PlayerAgent agent, Player.InventorySlot slot, float now)
    {
        // Every wield request starts the 0.5 s wait before the next toggle or give-back attempt.
        _askAgainAt = now + AskEvery;
        agent.Sync.WantsToWieldSlot(slot, false);
    }

    // The last slot wielded other than the back.
    private static Player.InventorySlot _hand = Player.InventorySlot.GearStandard;
    private const float AskEvery = 0.5f;
    private static float _askAgainAt;
    private static float _dropAgainAt;
}
