using System;
using System.Numerics;

namespace ForgeVisual;

/// <summary>
/// How far a hand's fingers are bent, each between straight (0) and fully bent (1), either as one
/// number a finger or as one number a joint; how far the thumb spreads and turns across the palm;
/// and, optionally, how far each of the four fingers turns sideways.
/// </summary>
public readonly struct FingerBend
{
    /// <summary>Zero is the rig's flat hand; one, its greatest bend.</summary>
    public float Thumb { get; }
    /// <summary>Zero is the rig's flat hand; one, its greatest bend.</summary>
    public float Index { get; }
    /// <summary>Zero is the rig's flat hand; one, its greatest bend.</summary>
    public float Middle { get; }
    /// <summary>Zero is the rig's flat hand; one, its greatest bend.</summary>
    public float Ring { get; }
    /// <summary>Zero is the rig's flat hand; one, its greatest bend.</summary>
    public float Pinky { get; }
    /// <summary>
    /// How far the thumb is spread: zero is flat beside the hand, one is the rig's full
    /// sixty-degree turn.
    /// </summary>
    public float Spread { get; }
    /// <summary>
    /// How far the thumb turns across the palm: zero is none, one the rig's forty degrees.
    /// </summary>
    public float Oppose { get; }
    /// <summary>A finger's sideways turn, index (1) to pinky (4), from -1 to 1; zero none.</summary>
    public float Splay(int finger) => _splay is { } && finger is >= 1 and <= 4 ? _splay[finger - 1] : 0f;

    // Each joint's bend as a share of its own range, zero a straight joint, one the end of it.
    private readonly float[]? _joints;      // 15: knuckle, then middle and end of each finger
    /// <summary>
    /// Null means no sideways turns; otherwise it holds four, index to pinky.
    /// </summary>
    private readonly float[]? _splay;

    /// <summary>
    /// default(FingerBend) holds all zeros and no arrays, and reads as a flat hand given by finger.
    /// </summary>
    public FingerBend(float thumb, float index, float middle, float ring, float pinky, float spread = 0f, float oppose = 0f)
    {
        _splay = null;
        // Check also refuses NaN, because NaN fails the range pattern.
        Thumb = Check(thumb);
        Index = Check(index);
        Middle = Check(middle);
        Ring = Check(ring);
        Pinky = Check(pinky);
        Spread = Check(spread);
        Oppose = Check(oppose);

        _joints = null;
    }

    /// <summary>
    /// Each joint's own bend, thumb to pinky and knuckle first, each from 0 to 1 of that joint's
    /// range; optionally the four fingers' sideways turns, index to pinky, each from -1 to 1.
    /// </summary>
    public static FingerBend ByJoints(ReadOnlySpan<float> joints, float spread = 0f, float oppose = 0f,
        ReadOnlySpan<float> splay = default)
    {
        if (joints.Length != 15)
            throw new ArgumentException("The 15 joints of a hand, thumb to pinky, knuckle first.", nameof(joints));
        // Only none or four splay values are accepted. A default span has length zero and means no
        // splay.
        switch (splay.Length)
        {
            case 0: case 4:
                var bends = new float[15];
                for (int n = 0; n < 15; n++) bends[n] = Check(joints[n]);
                // The negated pattern also refuses NaN.
                foreach (float b in splay) if (b is not (>= -1 and <= 1))
                    throw new ArgumentOutOfRangeException(nameof(splay), "A finger's sideways turn is from -1 to 1.");
                // ToArray copies, so later changes to the caller's span do not reach this bend.
                return new FingerBend(bends, spread, oppose, splay.Length == 0 ? null : splay.ToArray());
            default:
                throw new ArgumentException("The four fingers' sideways turns, index to pinky.", nameof(splay));
        }
    }

    /// <summary>
    /// The joints are taken as given: ByJoints checks them and Lerp clamps them.
    /// </summary>
    private FingerBend(float[] joints, float spread, float oppose, float[]? splay)
    {
        _joints = joints;
        _splay = splay;
        Spread = Check(spread);
        Oppose = Check(oppose);
        // A finger's bend here is the mean share of its joints' ranges: 0.2, 0.5 and 0.8 give 0.5.
        Thumb = Mean(joints, 0);
        Index = Mean(joints, 1);
        Middle = Mean(joints, 2);
        Ring = Mean(joints, 3);
        Pinky = Mean(joints, 4);

    }

    /// <summary>A finger's bend, thumb (0) to pinky (4).</summary>
    public float this[int finger] => finger switch
    {
        0 => Thumb, 1 => Index, 2 => Middle, 3 => Ring, 4 => Pinky,
        _ => throw new ArgumentOutOfRangeException(nameof(finger)),
    };

    /// <summary>
    /// A joint's bend as a share of its own range: as given, or found from its finger's bend.
    /// </summary>
    public float Joint(int finger, int joint)
        => _joints is { } ? _joints[finger * 3 + joint] : ClipFingers.Whole(finger, joint) * this[finger] / ClipFingers.Range(finger, joint);

    /// <summary>Whether the bend was given joint by joint.</summary>
    public bool ByJoint => _joints != null;

    /// <summary>Blends two bends, the fingers' bends and sideways turns both.</summary>
    public static FingerBend Lerp(in FingerBend a, in FingerBend b, float s)
    {
        // Two bends given by finger blend by finger; otherwise joint by joint.
        if (!a.ByJoint && !b.ByJoint)
            return new FingerBend(a.Thumb + (b.Thumb - a.Thumb) * s, a.Index + (b.Index - a.Index) * s,
                a.Middle + (b.Middle - a.Middle) * s, a.Ring + (b.Ring - a.Ring) * s, a.Pinky + (b.Pinky - a.Pinky) * s,
                a.Spread + (b.Spread - a.Spread) * s, a.Oppose + (b.Oppose - a.Oppose) * s);
        // A side given by finger is turned into shares of range through Joint. If s is outside 0
        // to 1, the joints are clamped, but spread and opposition still pass through Check and
        // throw.
        var j = new float[15];
        for (int f = 0; f < 5; f++)
            for (int n = 0; n < 3; n++)
                j[f * 3 + n] = Math.Clamp(a.Joint(f, n) + (b.Joint(f, n) - a.Joint(f, n)) * s, 0f, 1f);
        // If only one side has sideways turns, the other side's are taken as zero.
        var sp = (a._splay is { } || b._splay is { }) ? new float[4] : null;
        if (sp != null)
            for (int f = 1; f <= 4; f++)
                sp[f - 1] = a.Splay(f) + (b.Splay(f) - a.Splay(f)) * s;
        return new FingerBend(j, a.Spread + (b.Spread - a.Spread) * s, a.Oppose + (b.Oppose - a.Oppose) * s, sp);
    }

    private static float Mean(float[] joints, int finger)
        => (joints[finger * 3] + joints[finger * 3 + 1] + joints[finger * 3 + 2]) / 3f;

    private static float Check(float bend)
        => bend is >= 0 and <= 1 ? bend : throw new ArgumentOutOfRangeException(nameof(bend), "A finger bend is from 0 to 1.");

}
