namespace ForgeUI;

/// <summary>One element's place in the layout: what it asked for, what it drew, and where it was put.</summary>
internal sealed class LayoutEntry
{
    internal LayoutEntry(string id, HudSlot slot)
    {
        Id = id;
        Slot = slot;
    }

    internal string Id { get; }
    internal HudSlot Slot { get; set; }

    /// <summary>Whether the element wants to show this layout pass.</summary>
    internal bool Shown { get; set; } = true;

    /// <summary>The order it was added in, which breaks ties between equal priorities.</summary>
    internal int Order { get; set; }

    internal LayoutState State { get; set; }

    /// <summary>The box it was given, in the strip's own coordinates.</summary>
    internal HudBox Box { get; set; }

    /// <summary>What it last drew, measured or told.</summary>
    internal float DrawnWidth { get; set; }
    internal float DrawnHeight { get; set; }

    /// <summary>Where its root stands on the strip.</summary>
    internal float RootX { get; set; }
    internal float RootY { get; set; }
}
