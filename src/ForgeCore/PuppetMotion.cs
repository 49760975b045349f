namespace ForgeCore;

// The arithmetic a puppet's dead reckoning uses to follow the peer it represents.
public static class PuppetMotion
{
    // One displacement over the peer's time to reach it, in metres a second
    // on each ground axis. A span with nothing to measure across yields nothing.
    public static (float X, float Z) Velocity(
        float fromX, float fromZ, float toX, float toZ, float seconds) =>
        seconds > 0f ? ((toX - fromX) / seconds, (toZ - fromZ) / seconds) : (0f, 0f);

    // The same velocity, read against the figure's own facing so it can be
    // played as strafing and running rather than sliding. Both components are
    // zero when the facing has no length.
    public static void Local(float vx, float vz, float fx, float fz,
        out float forward, out float right)
    {
        var length = System.MathF.Sqrt(fx * fx + fz * fz);
        // A facing shorter than 1e-6 counts as none. This avoids dividing by a near-zero length.
        if (length < 1e-6f)
        {
            forward = right = 0f;
            return;
        }

        fx /= length;
        fz /= length;
        forward = vx * fx + vz * fz;
        // For example, facing (0, 1) and velocity (1, 0) give forward 0 and right 1.
        right = vx * fz - vz * fx;
    }
}
