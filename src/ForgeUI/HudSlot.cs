namespace ForgeUI;

/// <summary>
/// Where an element asks to stand: its region, its priority there (higher stands nearer the
/// region's anchor), the room it asks for in design pixels, its order among equal priorities, and
/// the extra gap it keeps from the next element.
/// </summary>
public readonly struct HudSlot
{
    public HudSlot(HudRegion region, int priority = 0, float width = 0f, float height = 0f, int order = 0, float gap = 0f)
    {
        Region = region;
        Priority = priority;
        Width = width;
        Height = height;
        Order = order;
        Gap = gap;
    }

    public HudRegion Region { get; }
    public int Priority { get; }
    public float Width { get; }
    public float Height { get; }

    /// <summary>Among equal priorities, lower orders stand nearer the anchor; 0 keeps the order of adding.</summary>
    public int Order { get; }

    /// <summary>Room kept after this element on top of the usual gap.</summary>
    public float Gap { get; }

    /// <summary>The same slot with another priority and size.</summary>
    public HudSlot With(int priority, float width, float height) => new(Region, priority, width, height, Order, Gap);
}
