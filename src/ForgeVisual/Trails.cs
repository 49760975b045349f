using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ForgeVisual;

/// <summary>
/// Pooled trails over sprite sheets and a ribbon line.
/// </summary>
/// <remarks>
/// <para>
/// A trail's ribbon outlives its end by design: End stops emitting and releases the heads, leaving the
/// ribbon to decay over its own length.
/// </para>
/// <para>
/// Every ribbon GameObject here is DontDestroyOnLoad: nothing else owns it.
/// </para>
/// </remarks>
public static class Trails
{
    public const int MaxRibbonPoints = 64;
    /// <summary>
    /// The cap counts live and fading trails. Free ones hold no heads and do not count.
    /// </summary>
    public const int Max = 64;

    private static readonly List<Trail> Live = new();
    private static readonly List<Trail> Fading = new();
    private static readonly List<Trail> Free = new();

    /// <summary>The next trail of this style, or null when every trail is spoken for.</summary>
    /// <param name="start">The first ribbon point, which should equal the caller's first path sample.</param>
    public static Trail? Rent(Vector3 start, TrailStyle style)
    {
        if (style == null)
        {
            throw new System.ArgumentNullException(nameof(style));
        }

        if (style.RibbonPoints > MaxRibbonPoints)
        {
            throw new System.ArgumentOutOfRangeException(
                nameof(style), "A ribbon has at most " + MaxRibbonPoints + " points.");
        }

        // Fading trails still own a drawn line, so they count against the cap.
        if (Live.Count + Fading.Count >= Max)
        {
            return null;
        }

        // Reverse: the last trail released is the likeliest warm one.
        Trail? trail = null;
        for (var i = Free.Count - 1; i >= 0; i--)
        {
            // Reuse needs the same style object, since a trail's ring size and debt count were
            // built from it.
            if (Free[i].Style == style)
            {
                trail = Free[i];
                Free.RemoveAt(i);
                break;
            }
        }

        trail ??= new Trail(style);
        var line = trail.Line;
        // A reused trail keeps its line. A new trail, or one whose line was collected, gets a
        // fresh one.
        if (style.RibbonPoints >= 2 && (line == null || line.WasCollected))
        {
            var ribbon = SpriteSheet.SoftLine.Material(style.RibbonBlend);
            if (ribbon == null)
            {
                // No ribbon material: no trail.
                return null;
            }

            var host = new GameObject("ForgeVisual.Trail");
            // Survives scene loads, so only Discard ever destroys it.
            Object.DontDestroyOnLoad(host);
            line = Beams.Line(host, "ribbon", ribbon);
            // One line position per ribbon point, matching the ring that Begin fills.
            line.positionCount = style.RibbonPoints;
            line.startWidth = style.RibbonWidth;
            line.endWidth = style.RibbonWidth * style.RibbonTaper;
            line.startColor = style.RibbonHead;
            line.endColor = style.RibbonTail;
        }

        trail.Begin(start, line);
        Live.Add(trail);
        return trail;
    }

    internal static void Return(Trail trail)
    {
        // Guards against a double End adding the trail to Fading or Free twice.
        if (!trail.Live)
        {
            return;
        }

        trail.Stop();
        Live.Remove(trail);
        if (trail.HasRibbon)
        {
            Fading.Add(trail);
        }
        else
        {
            Free.Add(trail);
        }
    }

    internal static void Tick(float now)
    {
        // Walked backwards so RemoveAt does not skip the next entry.
        for (var i = Fading.Count - 1; i >= 0; i--)
        {
            if (Fading[i].Fade(now))
            {
                Free.Add(Fading[i]);
                Fading.RemoveAt(i);
            }
        }
    }

    internal static void ClearAll()
    {
        // Ended first, so their heads are killed.
        for (var i = Live.Count - 1; i >= 0; i--)
        {
            // Return removes from Live, hence the backward walk.
            Return(Live[i]);
        }

        // Gone, not fading.
        for (var i = Fading.Count - 1; i >= 0; i--)
        {
            // Hide zeroes the fade and hides the line now instead of letting it decay.
            Fading[i].Hide();
            Free.Add(Fading[i]);
        }

        Fading.Clear();
        foreach (var trail in Free)
        {
            // Destroys every pooled ribbon, so later rents build fresh trails and lines.
            trail.Discard();
        }

        Free.Clear();
    }
}
