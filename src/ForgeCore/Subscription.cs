namespace ForgeCore;

/// <summary>What a framework subscription returns (and <see cref="Bracket{T}"/> builds on): disposing it ends the subscription — for good, and a second
/// dispose is nothing.</summary>
internal sealed class Subscription : System.IDisposable
{
    private System.Action? _end;

    internal Subscription(System.Action end)
    {
        _end = end;
    }

    public void Dispose()
    {
        // Clearing before invoking makes a second Dispose, even one made from inside the end
        // action, do nothing.
        var end = _end;
        _end = null;
        end?.Invoke();
    }
}
