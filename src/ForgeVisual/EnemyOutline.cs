using System;
using UnityEngine;

namespace ForgeVisual;

/// <summary>
/// A mod's outlines. While <see cref="On"/>, the enemies near the view are outlined by its
/// <see cref="Style"/> (of all mods' outlines that are on, the one turned on last draws); and
/// <see cref="Claim"/> outlines one target in one colour, whether or not it is on. Nothing is
/// drawn while the player's Outlines setting is off.
/// </summary>
public sealed class EnemyOutline
{
    private EnemyOutlineStyle _style;

    public EnemyOutline(EnemyOutlineStyle style)
    {
        Style = style;
    }

    /// <summary>How the enemies are outlined; a style out of bounds is refused.</summary>
    public EnemyOutlineStyle Style
    {
        get => _style;
        set
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            var problem = value.Problem();
            if (problem != null) throw new ArgumentException("The outline style is refused: " + problem + ".", nameof(value));
            _style = value;
            OutlineDraw.StyleChanged(this);
        }
    }

    /// <summary>Whether this mod's outlining of nearby enemies is turned on.</summary>
    public bool On
    {
        get => OutlineDraw.IsOn(this);
        set
        {
            OutlineDraw.Used();
            OutlineDraw.SetActive(this, value);
        }
    }

    /// <summary>
    /// Outlines one target (an enemy, or any object with renderers) for <paramref name="seconds"/>
    /// (0: until released). Of the claims on one enemy the highest <paramref name="priority"/>
    /// draws; <paramref name="xRay"/> draws it through walls.
    /// </summary>
    public OutlineHandle Claim(GameObject target, OutlineColor color, int priority = 0, float seconds = 0f,
        bool xRay = false)
    {
        if (target == null || target.WasCollected) throw new ArgumentNullException(nameof(target));
        var problem = OutlineRules.Problem(color, seconds);
        if (problem != null) throw new ArgumentException("The outline is refused: " + problem + ".");
        return OutlineDraw.Claim(target, color, priority, seconds, xRay);
    }
}
