namespace ForgeVisual;

/// <summary>One outline claimed on a target (<see cref="EnemyOutline.Claim"/>): its claim slot and
/// the slot's generation, so a handle to a slot since reused does nothing.</summary>
public readonly struct OutlineHandle
{
    internal OutlineHandle(int slot, int generation)
    {
        Slot = slot;
        Generation = generation;
    }

    internal int Slot { get; }

    internal int Generation { get; }

    /// <summary>Whether the outline is still claimed: not released, not expired, its target not gone.</summary>
    public bool Live => OutlineDraw.Holds(this);

    /// <summary>Takes the outline off. A second release does nothing.</summary>
    public void Release() => OutlineDraw.Release(this);
}
