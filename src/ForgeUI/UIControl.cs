using System;
using System.Collections.Generic;
using UnityEngine;

namespace ForgeUI;

/// <summary>
/// One row on a native menu page.
/// </summary>
public abstract class UIControl
{
    /// <summary>
    /// A null label becomes empty, so rows never hand out a null Label.
    /// </summary>
    private protected UIControl(string label) => Label = label ?? "";
    public string Label { get; }

    /// <summary>
    /// Whether the row is dragged across rather than stepped; none is by default.
    /// </summary>
    internal virtual bool Drags => false;

    /// <summary>A press on this row, at <c>0..1</c> across it.</summary>
    internal abstract bool Press(float fraction);

    /// <summary>A step left (<c>-1</c>) or right (<c>1</c>).</summary>
    internal abstract bool Move(int steps);
}

/// <summary>An on/off row.</summary>
public sealed class UIToggle : UIControl
{
    private readonly Func<bool> _get;
    private readonly Action<bool> _set;
    private readonly string? _on;
    private readonly string? _off;

    /// <param name="on">The on state's caption, or null for the kit's <c>toggle.on</c> text.</param>
    /// <param name="off">The off state's caption, or null for the kit's <c>toggle.off</c> text.</param>
    public UIToggle(string label, Func<bool> get, Action<bool> set, string? on = null, string? off = null)
        : base(label)
    {
        _get = get ?? throw new ArgumentNullException(nameof(get));
        _set = set ?? throw new ArgumentNullException(nameof(set));
        _on = on;
        _off = off;
    }

    /// <summary>The on state's caption: an explicit word, or the kit's own text.</summary>
    public string On => _on ?? UIKit.Kit.Text("toggle.on");

    /// <summary>The off state's caption: an explicit word, or the kit's own text.</summary>
    public string Off => _off ?? UIKit.Kit.Text("toggle.off");

    public bool Value => _get();

    public bool SetValue(bool value)
    {
        // An unchanged value never reaches the setter. The result says whether anything changed.
        if (value == Value)
        {
            return false;
        }

        _set(value);
        return true;
    }

    internal override bool Press(float fraction) => SetValue(!Value);

    /// <summary>
    /// Right turns on, left turns off, and zero does nothing. Stepping past an end returns false,
    /// with no wrap.
    /// </summary>
    internal override bool Move(int steps) => steps != 0 && SetValue(steps > 0);
}

/// <summary>
/// A pick of one option out of a set, read and written through the given accessors.
/// </summary>
public abstract class UIPick : UIControl
{
    private readonly Func<int> _get;
    private readonly Action<int> _set;

    private protected UIPick(string label, int count, Func<int> get, Action<int> set) : base(label)
    {
        // A null list reaches here as a count of 0, so it is rejected with this exception, before
        // get or set is checked.
        if (count == 0)
        {
            throw new ArgumentException("a pick needs at least one option");
        }

        Count = count;
        _get = get ?? throw new ArgumentNullException(nameof(get));
        _set = set ?? throw new ArgumentNullException(nameof(set));
    }

    public int Count { get; }
    /// <summary>
    /// A getter out of range reads as the nearest end. An index of 7 in a pick of 3 reads as 2.
    /// </summary>
    public int Value => Math.Clamp(_get(), 0, Count - 1);

    public bool SetValue(int index)
    {
        // The request is clamped first, so asking past either end on the end already shown changes
        // nothing.
        var clamped = Math.Clamp(index, 0, Count - 1);
        if (clamped == Value)
        {
            return false;
        }

        _set(clamped);
        return true;
    }

    /// <summary>A point across the row, mapped to an index.</summary>
    internal override bool Press(float fraction) => SetValue(Math.Clamp((int)(fraction * Count), 0, Count - 1));

    /// <summary>
    /// There is no wrap: stepping right on the last option returns false.
    /// </summary>
    internal override bool Move(int steps) => SetValue(Value + steps);
}

/// <summary>
/// A pick whose options are words.
/// </summary>
public sealed class UIChoice : UIPick
{
    public UIChoice(string label, IReadOnlyList<string> options, Func<int> get, Action<int> set)
        : base(label, options?.Count ?? 0, get, set)
    {
        Options = options;
    }

    public IReadOnlyList<string> Options { get; }
}

/// <summary>
/// A pick whose options are colours, drawn as swatches rather than names.
/// </summary>
public sealed class UISwatches : UIPick
{
    public UISwatches(string label, IReadOnlyList<Color> colours, Func<int> get, Action<int> set)
        : base(label, colours?.Count ?? 0, get, set)
    {
        Colours = colours;
    }

    public IReadOnlyList<Color> Colours { get; }
}
