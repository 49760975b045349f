namespace ForgeCore;

// The candidate offsets a body tries when it seeks a standing place around its anchor.
internal static class StandSpots
{
    // Cells around the anchor, each as (forward, right, distance scale).
    private static readonly float[] Tries =
    [
        0f, -1f, 1f,
        -0.71f, -0.71f, 1f,
        0.71f, -0.71f, 1f,
        -1f, 0f, 1f,
        1f, 0f, 1f,
        0f, -1f, 1.5f,
        0f, 1f, 1.2f,
    ];

    /// <summary>
    /// Each cell takes three floats.
    /// </summary>
    public static int Count => Tries.Length / 3;

    // The candidate's offset from the anchor, horizontal plane only, turned by the anchor's
    // yaw. preferBehind mirrors the sideways component rather than adding a candidate.
    public static void Offset(int index, float yawDegrees, float clearance, bool preferBehind,
        out float x, out float z)
    {
        // The unsigned cast turns a negative index into a large one, so one compare rejects both
        // ends.
        if ((uint)index >= (uint)Count) throw new System.ArgumentOutOfRangeException(nameof(index));
        var reach = Tries[index * 3 + 2] * clearance;
        var forward = Tries[index * 3] * reach;
        // Without preferBehind the sideways sign flips. Cell 0 with clearance 2 gives right 2, and
        // with preferBehind it gives -2.
        var right = Tries[index * 3 + 1] * reach * (preferBehind ? 1f : -1f);
        var yaw = yawDegrees * (System.MathF.PI / 180f);
        var sin = System.MathF.Sin(yaw);
        var cos = System.MathF.Cos(yaw);
        // At yaw 0, x is forward and z is right. At yaw 90, x is right and z is -forward.
        x = forward * cos + right * sin;
        z = -forward * sin + right * cos;
    }
}
