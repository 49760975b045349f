using System.Numerics;

namespace ForgeVisual;

/// <summary>
/// Fits finger colliders to a hand's bones: a joint's width against a reference glove hand,
/// the gap a thinner or thicker width calls for, the direction each bone pads out toward, and
/// the turns that lean a finger by that gap.
/// </summary>
public static class FingerFit
{
    // The bounds a joint's width ratio is held to.
    public const float ThinnestRatio = 0.4f;
    /// <summary>
    /// A ratio of 0.5 gives a gap of Share × radius. Above 1 the gap turns negative: ratio 2 is
    /// held to 1.25, giving −0.06 × radius.
    /// </summary>
    public const float ThickestRatio = 1.25f;

    // The share of a joint's width the gap moves by.
    public const float Share = 0.3f;

    // Reference glove radius per joint of the hand's fifteen; the first has none.
    private static readonly float[] GloveRadius = { 0f, 0.0202f, 0.0158f, 0.0199f, 0.0156f,
        0.0123f, 0.0198f, 0.0165f, 0.0148f, 0.0195f, 0.0146f, 0.012f, 0.0178f, 0.0145f, 0.0117f };

    // Reference glove length per joint.
    private static readonly float[] GloveLength = { 0.056f, 0.041f, 0.045f, 0.06f,
        0.036f, 0.04f, 0.056f, 0.038f, 0.042f, 0.055f, 0.032f,
        0.04f, 0.044f, 0.025f, 0.032f };

    /// <summary>
    /// Valid joints are 0 to 14. The uint cast rejects negatives, and joint 0 never fits because
    /// its glove radius is 0.
    /// </summary>
    public static bool Fits(int joint) => (uint)joint < 15 && GloveRadius[joint] > 0;

    /// <summary>The joint's width over its length against the reference glove's; 0 where the
    /// joint has no reference or the measures are missing.</summary>
    public static float OwnRatio(int joint, float radius, float length)
    {
        if (!Fits(joint) || !(radius > 0) || !(length > 0))
            return 0;

        // For example, joint 1 with radius 0.01 and length 0.041 gives 0.244 / 0.493 ≈ 0.495.
        return radius / length / (GloveRadius[joint] / GloveLength[joint]);
    }

    /// <summary>The joint's width against the reference glove's; 0 where there is none.</summary>
    public static float GloveRatio(int joint, float radius) =>
        Fits(joint) && radius > 0 ? radius / GloveRadius[joint] : 0;

    /// <summary>The ratio kept to its bounds; 1 where there is no ratio.</summary>
    public static float Bounded(float ratio) => ratio > 0
        ? Math.Clamp(ratio, ThinnestRatio, ThickestRatio)
        : 1;

    /// <summary>The gap a joint's width ratio calls for: <see cref="Share"/> of its radius,
    /// scaled by how far the bounded ratio lies from 1.</summary>
    public static float Gap(int joint, float radius, float ratio) =>
        Fits(joint) && radius > 0 && ratio > 0
            ? Share * radius * (1 / Bounded(ratio) - 1)
            : 0;

    // The most a single reach turns a bone, in radians.
    public const float MostTurn = 0.5235988f;

    /// <summary>
    /// For each of the hand's fifteen joints, the bone's crease (its lever) and the direction
    /// its collider pads out toward (its normal), both in the bone's own frame. False when the
    /// hand is degenerate or its palm's facing cannot be told.
    /// </summary>
    public static bool Pads(ReadOnlySpan<Vector3> at, ReadOnlySpan<Quaternion> turn,
        ReadOnlySpan<float> tip, Span<Vector3> lever, Span<Vector3> normal)
    {
        // Joints come in groups of three: thumb 0–2, then four fingers at 3h to 3h+2.
        if (at.Length < 15 || turn.Length < 15 || tip.Length < 15
            || lever.Length < 15 || normal.Length < 15)
            throw new ArgumentException(
                "A position, a rotation, a length, a lever and a normal per joint of the hand.");

        // This runs across the finger bases, from joint 12 to joint 3.
        var along = at[3] - at[12];
        // Negated so that a NaN length is refused as well.
        if (!(along.LengthSquared() > 1e-10f))
            return false;
        along = Vector3.Normalize(along);

        // Each bone's crease: toward its next joint, or for a finger's last bone the parent's
        // offset turned into its own frame and scaled to its tip length.
        Span<Vector3> crease = stackalloc Vector3[15];
        for (var d = 0; d < 15; d++)
        {
            // A group's third bone has no next joint. The parent's offset is taken into the
            // parent's frame, then turned by this bone's rotation.
            if (d % 3 >= 2)
            {
                var child = at[d] - at[d - 1];
                var here = Quaternion.Inverse(turn[d - 1]);
                var turned = Vector3.Transform(Vector3.Transform(child, here), turn[d]);
                crease[d] = turned.LengthSquared() > 1e-12f
                    ? Vector3.Normalize(turned) * tip[d]
                    : Vector3.Zero;
            }
            else
                crease[d] = at[d + 1] - at[d];
            crease[d] = float.IsFinite(crease[d].X) ? crease[d] : Vector3.Zero;
        }

        // Which way the palm faces, summed over the four fingers; non-finite ones are left out.
        var towards = 0f;
        for (var h = 1; h < 5; ++h)
        {
            // This spans from the finger's base to its last joint.
            var span = at[3 * h + 2] - at[3 * h];
            if (!float.IsFinite(span.X))
                continue;

            // The sign tells which side each finger bends toward. Summing four fingers keeps one
            // odd finger from deciding alone.
            towards += Vector3.Dot(span, Vector3.Cross(along, crease[3 * h]));
        }
        // A sum this near zero leaves the facing undecided.
        if (MathF.Abs(towards) < 0.004f)
            return false;

        for (var d = 0; d < 15; d++)
        {
            var fold = crease[d].LengthSquared() > 1e-12f
                ? Vector3.Normalize(crease[d])
                : Vector3.Zero;
            // The thumb pads toward the base of the fingers; the fingers toward the palm's side.
            var pad = d < 3
                ? at[3] - (at[d] + crease[d] * 0.5f)
                : MathF.Sign(towards) * Vector3.Cross(along, fold);
            // Removes the part along the bone, so the pad direction is perpendicular to it.
            pad -= fold * Vector3.Dot(pad, fold);

            // The inverse turn expresses world vectors in the bone's own frame.
            var toBone = Quaternion.Inverse(turn[d]);
            lever[d] = Vector3.Transform(crease[d], toBone);
            // A zero normal means no pad, and Reach skips that joint.
            normal[d] = fold == Vector3.Zero || !(pad.LengthSquared() > 1e-12f)
                ? Vector3.Zero
                : Vector3.Transform(Vector3.Normalize(pad), toBone);
        }
        return true;
    }

    /// <summary>
    /// Leans the first three joints (from <paramref name="first"/> on) so each bone's lever
    /// reaches its padded point, by its gap along its normal, and writes the local rotations
    /// under <paramref name="parent"/>. Each turn is capped at <see cref="MostTurn"/>.
    /// </summary>
    public static void Reach(ReadOnlySpan<Vector3> at, ReadOnlySpan<Quaternion> turn,
        Quaternion parent, ReadOnlySpan<Vector3> lever, ReadOnlySpan<Vector3> normal,
        ReadOnlySpan<float> gap, int first, Span<Quaternion> local)
    {
        // Each bone keeps its original rotation relative to its parent, while leans of earlier
        // bones carry down the chain.
        var wasParent = parent;
        var nowParent = parent;
        // Where the current joint now sits. Joint 0 never moves.
        var joint = at[0];
        for (var d = 0; d < 3; d++)
        {
            var world = nowParent * (Quaternion.Inverse(wasParent) * turn[d]);
            // Joints before first, or with no gap or normal, only follow their parent. Every span
            // needs at least three entries.
            if (d >= first && gap[d] != 0 && normal[d] != Vector3.Zero)
            {
                var from = Vector3.Transform(lever[d], world);
                // The padded point in the original pose, taken from the moved joint.
                var to = at[d] + Vector3.Transform(lever[d] + normal[d] * gap[d], turn[d]) - joint;
                // Premultiplied, so the lean applies in world space.
                world = Shortest(from, to) * world;
            }
            local[d] = Quaternion.Inverse(nowParent) * world;
            // The third joint's child position is never needed.
            if (d < 2)
                joint += Vector3.Transform(
                    Vector3.Transform(at[d + 1] - at[d], Quaternion.Inverse(turn[d])), world);
            nowParent = world;
            wasParent = turn[d];
        }
    }

    /// <summary>The turn from one direction to another, capped at <see cref="MostTurn"/>;
    /// none where either is too short or they are parallel.</summary>
    private static Quaternion Shortest(Vector3 from, Vector3 to)
    {
        if (from.LengthSquared() < 1e-14f || to.LengthSquared() < 1e-14f)
            return Quaternion.Identity;
        from = Vector3.Normalize(from);
        to = Vector3.Normalize(to);
        var axis = Vector3.Cross(from, to);
        var sine = axis.Length();
        // Parallel and opposite directions both give no turn.
        if (sine < 1e-7f)
            return Quaternion.Identity;
        // Atan2 yields 0 to π, which is capped at π/6.
        var angle = MathF.Min(MathF.Atan2(sine, Vector3.Dot(from, to)), MostTurn);
        return Quaternion.CreateFromAxisAngle(axis / sine, angle);
    }

    /// <summary>
    /// Measures each joint's radius and length from the skin's vertices: a vertex counts for
    /// the joint its bone belongs to when it lies along the bone between the joint and the
    /// next one. The radius is the median distance off the bone; the length is the distance to
    /// the next joint, or where there is none, the ninetieth percentile of the vertices' reach
    /// along the given direction. Joints with fewer than five vertices read 0.
    /// </summary>
    public static void Measure(ReadOnlySpan<Vector3> vertices, ReadOnlySpan<int> bone,
        ReadOnlySpan<int> jointBone, ReadOnlySpan<Vector3> at, ReadOnlySpan<Vector3> next,
        ReadOnlySpan<Vector3> along, Span<float> radius, Span<float> length)
    {
        var count = jointBone.Length;
        if (at.Length < count || next.Length < count || along.Length < count
            || radius.Length < count || length.Length < count)
            throw new ArgumentException(
                "A position, a next position, a direction, a radius and a length per joint.");
        if (bone.Length < vertices.Length)
            throw new ArgumentException("A bone per vertex.", nameof(bone));

        // The first joint naming a bone takes its vertices. A negative bone means the joint has
        // none.
        var joints = new Dictionary<int, int>();
        for (var i = 0; i < count; ++i)
            if (jointBone[i] >= 0)
                joints.TryAdd(jointBone[i], i);

        var offsets = new List<float>[count];
        var spans = new List<float>[count];
        var axes = new Vector3[count];
        var capsule = new float[count];
        for (var i = 0; i < count; i++)
        {
            offsets[i] = new List<float>();
            spans[i] = new List<float>();
            // A NaN next position marks a joint with no next joint, so the given direction is
            // used.
            var closed = float.IsNaN(next[i].X);
            var d = closed ? along[i] : next[i] - at[i];
            // Without a next joint the span along the bone is unbounded.
            capsule[i] = closed ? float.PositiveInfinity : d.Length();
            // A zero axis leaves the joint with no vertices, so it reads 0.
            axes[i] = d.LengthSquared() > 1e-12f ? Vector3.Normalize(d) : Vector3.Zero;
        }

        for (var v = 0; v < vertices.Length; v++)
        {
            if (bone[v] < 0 || !joints.TryGetValue(bone[v], out var i) || axes[i] == Vector3.Zero)
                continue;

            var offset = vertices[v] - at[i];
            var span = Vector3.Dot(offset, axes[i]);
            // Vertices behind the joint or past the next joint are left out.
            if (span < 0 || span > capsule[i])
                continue;

            offsets[i].Add((offset - axes[i] * span).Length());
            spans[i].Add(span);
        }

        for (var i = 0; i < count; ++i)
        {
            var samples = offsets[i].Count;
            if (samples < 5)
            {
                radius[i] = length[i] = 0;
                continue;
            }
            offsets[i].Sort();
            // With an even count this takes the upper middle: 6 samples give index 3.
            radius[i] = offsets[i][samples / 2];

            if (float.IsInfinity(capsule[i]))
            {
                spans[i].Sort();
                // The index stays below the count. For example, 10 spans give index 9, the
                // largest.
                length[i] = spans[i][(int)(spans[i].Count * 0.9f)];
            }
            else
                length[i] = capsule[i];
        }
    }
}
