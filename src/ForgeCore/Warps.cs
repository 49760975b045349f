namespace ForgeCore;

/// <summary>One warp's result.</summary>
public readonly record struct WarpResult(
    bool Accepted,
    bool Landed,
    float Distance,
    WarpRefusal Refusal);

/// <summary>
/// Which of the checks before a player moves turns a warp away, as a pure
/// function of what the caller already knows.
/// </summary>
/// <remarks>
/// The checks run in one order, because the order is itself the rule: a body
/// that does not exist is refused first, a local warp is then judged only by
/// whose body it is and its dimension, and any other warp needs the host, a
/// living player and a state that may be warped.
/// </remarks>
public static class WarpGate
{
    public static WarpRefusal Check(
        WarpMode mode,
        bool hasAgent,
        bool isHost,
        bool isLocalAgent,
        bool alive,
        bool stateWarpable,
        bool sameDimension)
    {
        // Checked first, so a missing body is reported as NoAgent whatever the mode.
        if (!hasAgent)
        {
            return WarpRefusal.NoAgent;
        }

        // A local warp skips the host, alive and state checks; it is refused only for a body that
        // is not the local one or another dimension.
        if (mode == WarpMode.Local)
        {
            if (!isLocalAgent)
            {
                return WarpRefusal.NotLocal;
            }

            // A local warp does not cross dimensions.
            return sameDimension ? WarpRefusal.None : WarpRefusal.Dimension;
        }

        if (!isHost)
        {
            return WarpRefusal.NotHost;
        }

        if (!alive)
        {
            return WarpRefusal.NotAlive;
        }

        return stateWarpable ? WarpRefusal.None : WarpRefusal.State;
    }
}
