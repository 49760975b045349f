namespace ForgeUI;

/// <summary>What the magazine corner needs of one slot: whether it is wielded and what its magazine holds.</summary>
internal readonly struct SlotFacts
{
    internal SlotFacts(Player.InventorySlot slot, bool selected, int clip, int clipSize, bool infinite)
    {
        Slot = slot;
        Selected = selected;
        Clip = clip;
        ClipSize = clipSize;
        Infinite = infinite;
    }

    internal Player.InventorySlot Slot { get; }
    internal bool Selected { get; }
    /// <summary>Rounds in the magazine; -1 where there is none.</summary>
    internal int Clip { get; }
    internal int ClipSize { get; }
    internal bool Infinite { get; }
}
