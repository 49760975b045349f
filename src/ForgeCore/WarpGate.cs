namespace ForgeCore;

/// <summary>A move's opinion of itself. Landed means the target agreed within tolerance;
/// Distance is how far off when it had an opinion (0 otherwise); Refusal is why a move
/// was declined.</summary>
public readonly record struct WarpResult(bool Accepted, bool Landed, float Distance, WarpRefusal Refusal);

internal static class WarpGate
{
    /// <summary>Pure, for the tests. Mode decides whose agent it is: a world move is answerable
    /// only on the host, about anybody; a local move is about the player through the door.</summary>
    public static WarpRefusal Check(WarpMode mode, bool hasAgent, bool isHost, bool isLocalAgent,
        bool simulatedHere, bool alive, bool stateWarpable, bool sameDimension)
    {
        if (!hasAgent)
            return WarpRefusal.NoAgent;

        // A local move checks only the agent and the dimension; host, life and state are not
        // checked on this path.
        if (mode == WarpMode.Local)
            return !isLocalAgent ? WarpRefusal.NotLocal
                : sameDimension ? WarpRefusal.None : WarpRefusal.Dimension;

        // A world move ignores the dimension. The first failing check is reported: NotHost before
        // NotAlive before State. A non-host may answer for an agent simulated here.
        if (!isHost && !simulatedHere)
            return WarpRefusal.NotHost;
        if (!alive)
            return WarpRefusal.NotAlive;
        if (!stateWarpable)
            return WarpRefusal.State;
        return WarpRefusal.None;
    }
}
