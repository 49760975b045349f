using System;
using System.Collections.Generic;

namespace ForgeUI;

/// <summary>
/// Places the registered elements region by region. In each region the shown elements stack from
/// the anchor in priority order (the highest nearest), each taking the larger of the room it asked
/// for and what it drew, with <see cref="Hud.Gap"/> between them; one that would leave the screen
/// is collapsed. World elements are free: each stands at the centre with nothing stacked.
/// </summary>
internal sealed class HudLayout
{
    private readonly List<LayoutEntry> _entries = new();
    private int _added;

    internal void Add(LayoutEntry entry)
    {
        entry.Order = _added++;
        _entries.Add(entry);
        Reorder();
    }

    internal void Remove(LayoutEntry entry) => _entries.Remove(entry);

    /// <summary>Puts the entries in placing order again: priority first, then the order they came in.</summary>
    internal void Reorder() => _entries.Sort(static (a, b) =>
    {
        var byPriority = b.Slot.Priority.CompareTo(a.Slot.Priority);
        if (byPriority != 0) return byPriority;
        var byOrder = a.Slot.Order.CompareTo(b.Slot.Order);
        return byOrder != 0 ? byOrder : a.Order.CompareTo(b.Order);
    });

    /// <summary>Lays every entry out on the scene.</summary>
    internal void Place(in HudScene scene)
    {
        var screen = scene.Screen;
        // One cursor per region: how far along the stack has come from the anchor.
        Span<float> cursors = stackalloc float[16];
        cursors.Clear();
        foreach (var entry in _entries)
        {
            var slot = entry.Slot;
            if (!entry.Shown) { entry.State = LayoutState.Hidden; continue; }
            var region = slot.Region;
            var (ax, ay) = HudRegions.Anchor(region, scene);
            if (region == HudRegion.World)
            {
                entry.RootX = ax;
                entry.RootY = ay;
                entry.Box = new HudBox(ax - screen.Width / 2f, ay - screen.Height / 2f, ax + screen.Width / 2f, ay + screen.Height / 2f);
                entry.State = LayoutState.Free;
                continue;
            }

            var (fx, fy) = HudRegions.Flow(region);
            var width = Math.Max(slot.Width, entry.DrawnWidth);
            var height = Math.Max(slot.Height, entry.DrawnHeight);
            ref var along = ref cursors[(int)region & 15];
            var x = ax;
            // A centred region stacks downward; others stack the way they flow up.
            var step = fy == 0 ? -1 : fy;
            float low;
            if (step > 0)
            {
                entry.RootY = ay + along;
                low = entry.RootY;
            }
            else if (fy < 0)
            {
                entry.RootY = ay - along;
                low = entry.RootY - height;
            }
            else if (along <= 0f)
            {
                // The first of a centred stack stands on the anchor; the rest hang below it.
                entry.RootY = ay;
                low = ay - height / 2f;
            }
            else
            {
                entry.RootY = ay - along - height / 2f;
                low = entry.RootY - height / 2f;
            }
            entry.RootX = x;
            var left = x + ScreenMath.Span(fx, width);
            var box = new HudBox(left, low, left + width, low + height);
            entry.Box = box;
            // An element that would leave the screen is collapsed, and takes no room.
            if (box.Left < screen.Left - 0.5f || box.Right > screen.Right + 0.5f || box.Bottom < screen.Bottom - 0.5f || box.Top > screen.Top + 0.5f)
            {
                entry.State = LayoutState.Collapsed;
                continue;
            }
            entry.State = LayoutState.Placed;
            // An element with no height takes no gap either. A centred stack counts from its
            // first element's middle, so that one adds only its lower half.
            if (height > 0f) along += (fy == 0 && along <= 0f ? height / 2f : height) + Hud.Gap + slot.Gap;
        }
    }
}
