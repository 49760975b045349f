using System.Collections.Generic;

namespace ForgeUI;

/// <summary>
/// Which pooled pieces are switched on, so a canvas switches a piece on or off only when it
/// changes. <see cref="Lit"/> is one past the last piece that may be on.
/// </summary>
internal sealed class PieceActivity
{
    private readonly List<bool> _on = new();

    internal int Lit { get; private set; }

    /// <summary>A new piece joins the pool, on or off as it was made.</summary>
    internal void Added(bool active)
    {
        _on.Add(active);
        if (active) Lit = _on.Count;
    }

    /// <summary>Marks a piece on; true when it was off and must be switched on.</summary>
    internal bool Wake(int index)
    {
        if (index + 1 > Lit) Lit = index + 1;
        if (_on[index]) return false;
        _on[index] = true;
        return true;
    }

    /// <summary>Marks a piece off; true when it was on and must be switched off.</summary>
    internal bool Sleep(int index)
    {
        if (!_on[index]) return false;
        _on[index] = false;
        return true;
    }

    /// <summary>The pieces from <paramref name="used"/> on are all off now.</summary>
    internal void Settled(int used) => Lit = used;

    internal void Clear()
    {
        _on.Clear();
        Lit = 0;
    }
}
