using System.Collections.Generic;

namespace ForgeCore;

// A boolean switch engaged by scopes, where the most recently engaged one that is still
// engaged answers. Lowering any scope re-derives from whatever remains: none left answers
// null, the rest answer the latest of themselves. One scope counts once, and lowering one
// that never raised changes nothing.
//
// TScope is compared by reference. `Set` reports whether the answer changed, so the caller
// acts only when something actually moved.
internal sealed class ScopeSwitches<TScope> where TScope : class
{
    // Each scope carries the turn it was engaged on; the highest turn answers.
    private readonly List<(TScope Scope, long Clock)> _on = new();
    /// <summary>
    /// The clock only rises. A scope lowered and raised again becomes the latest, whatever its
    /// earlier turn was.
    /// </summary>
    private long _clock;

    // The scope whose request the switch currently honours, or null for "not engaged".
    public TScope? Current { get; private set; }

    public bool Set(TScope scope, bool on)
    {
        var at = -1;
        for (var i = 0; i < _on.Count; i++)
        {
            if (ReferenceEquals(_on[i].Scope, scope))
            {
                at = i;
                break;
            }
        }

        if (on && at < 0)
        {
            // Only a scope that is not already on gets a turn. Raising one again keeps its old
            // turn.
            _on.Add((scope, ++_clock));
        }
        else if (!on && at >= 0)
        {
            _on.RemoveAt(at);
        }
        else
        {
            // The set of scopes is unchanged, so Current is unchanged as well.
            return false;
        }

        var before = Current;
        Current = null;
        var latest = System.Int64.MinValue;
        foreach (var switched in _on)
        {
            if (switched.Clock > latest) { latest = switched.Clock; Current = switched.Scope; }
        }

        // Lowering a scope that was not Current leaves the answer alone and returns false.
        return !ReferenceEquals(before, Current);
    }

    public bool IsOn(TScope scope)
    {
        foreach (var switched in _on)
        {
            if (ReferenceEquals(switched.Scope, scope))
            {
                return true;
            }
        }

        return false;
    }
}
