using System;
using System.Numerics;

namespace ForgeVisual;

/// <summary>
/// Turns a hand's finger bend into the turns of its fifteen finger joints, and reads such turns
/// back into a bend. Each joint bends about its own axis by a share of its own range; the thumb's
/// knuckle may also spread and oppose, and the other fingers' knuckles splay sideways.
/// </summary>
public static class ClipFingers
{
    /// <summary>Sixty degrees: the thumb's full spread.</summary>
    private const float Spread = MathF.PI / 3f;

    /// <summary>The thumb's full turn across the palm.</summary>
    private const float Opposed = MathF.PI / 4.5f; // 40 degrees

    /// <summary>How far a finger may turn sideways: thirty degrees.</summary>
    private const float Splayed = MathF.PI / 6f;

    // A joint's bend, in degrees, when its finger is fully bent, and its full range.
    internal static float Whole(int finger, int joint) => finger != 0 ? Finger[joint] : Thumb[joint];

    internal static float Range(int finger, int joint) => finger != 0 ? FingerRange[joint] : ThumbRange[joint];

    /// <summary>
    /// Writes each finger joint's turn for this bend, from the hand's own turn: every joint
    /// stands at the rig's rest and bends from there.
    /// </summary>
    public static void Turns(bool right, Quaternion hand, in FingerBend bend, Span<Quaternion> into)
    {
        if (into.Length < 15)
            throw new ArgumentException("Room for the 15 finger joints of a hand.", nameof(into));
        // The hand's joint and its first finger joint: left 13 and 20, right 17 and 35. Finger
        // joints follow at bone + finger · 3 + joint, so the right index's middle joint is 39.
        int handJoint = right ? 17 : 13;
        int bone = right ? 35 : 20;
        // The hand's world turn, converted from the rig's terms as FromTurns does.
        var handWorld = Quaternion.Normalize(ClipRig.Mirror(hand) * ClipRig.RestWorld[handJoint]);

        for (int finger = 0; finger < 5; finger++)
        {
            // Each finger starts again from the hand and carries its world turn down its three
            // joints.
            var walk = handWorld;
            for (int joint = 0; joint < 3; joint++)
            {
                int j = bone + finger * 3 + joint;
                // Holding the index finger at bend 0.5, its knuckle bends 80 · 0.5 = 40 degrees.
                // Given joint by joint, 0.5 of the knuckle's range bends it 45 degrees.
                float degrees = bend.ByJoint
                    ? ClipFingers.Range(finger, joint) * bend.Joint(finger, joint)
                    : ClipFingers.Whole(finger, joint) * bend[finger];

                // Rest first, then the knuckle's spread, opposition or splay, then the bend about
                // X last. Turns do not commute, so this order is part of each joint's meaning.
                walk *= ClipRig.Pose[j];

                // the thumb's knuckle: its spread, then its turn across the palm
                if (finger == 0 && joint == 0 && (bend.Spread > 0 || bend.Oppose > 0))
                    walk = walk
                        * Quaternion.CreateFromAxisAngle(-Vector3.UnitY, (right ? -Spread : Spread) * bend.Spread)
                        * Quaternion.CreateFromAxisAngle(Vector3.UnitZ, (right ? -Opposed : Opposed) * bend.Oppose);

                // a finger's knuckle: its sideways turn
                if (finger > 0 && joint == 0 && bend.Splay(finger) != 0)
                    walk *= Quaternion.CreateFromAxisAngle(Vector3.UnitY, (right ? Splayed : -Splayed) * bend.Splay(finger));

                // The bend is in degrees and is converted to radians here.
                walk = Quaternion.Normalize(walk * Quaternion.CreateFromAxisAngle(Vector3.UnitX, degrees * MathF.PI / 180));
                // Back into the rig's terms, as Evaluate does.
                into[finger * 3 + joint] = ClipRig.Mirror(Quaternion.Normalize(walk
                    * ClipRig.RestWorldInverse[j]));
            }
        }
    }

    /// <summary>
    /// Reads the 15 finger turns back into each joint's bend, the fingers' splay and the thumb's
    /// spread and opposition; returns the greatest angle, in degrees, that the reading could not hold.
    /// </summary>
    public static float Read(bool right, Quaternion hand, ReadOnlySpan<Quaternion> turns, Span<float> joints, Span<float> splay,
        out float spread, out float oppose)
    {
        if (turns.Length < 15 || joints.Length < 15 || splay.Length < 4)
            throw new ArgumentException("The 15 finger joints of a hand and its four fingers.");
        int handJoint = right ? 17 : 13;
        int bone = right ? 35 : 20;
        spread = 0f;
        oppose = 0f;
        float off = 0f;

        // Clamps a reading to its range, keeping how far past it the turn went.
        float Cut(float value, float lo, float unit) { var m = Math.Clamp(value, lo, 1f); off = MathF.Max(off, MathF.Abs(value - m) * unit); return m; }

        for (int finger = 0; finger < 5; finger++)
        {
            // Each finger is read against the hand's world turn, as Turns wrote it.
            var walk = Quaternion.Normalize(ClipRig.Mirror(hand) * ClipRig.RestWorld[handJoint]);
            for (int joint = 0; joint < 3; joint++)
            {
                int j = bone + finger * 3 + joint;
                var local = Quaternion.Normalize(ClipRig.Mirror(turns[finger * 3 + joint]) * ClipRig.RestWorld[j]);
                var rel = Matrix4x4.CreateFromQuaternion(Quaternion.Normalize(Quaternion.Inverse(walk *
                    ClipRig.Pose[j]) * local));
                // The turn from the joint's rest, split into its sideways swing, its spin and its bend.
                float swing = MathF.Atan2(-rel.M13, rel.M11);
                // Rounding can carry M12 just past ±1, where Asin would give NaN.
                float spin = MathF.Asin(Math.Clamp(rel.M12, -1f, 1f));
                float bend = MathF.Atan2(-rel.M32, rel.M22);
                joints[finger * 3 + joint] = Cut(bend * (180f / MathF.PI) / ClipFingers.Range(finger, joint), 0f, ClipFingers.Range(finger, joint));

                if (finger == 0 && joint == 0)
                {
                    // The sign flips for the left hand, matching Turns. Spread and opposition
                    // below zero cannot be held.
                    spread = Cut((right ? swing : -swing) / Spread, 0f, 60f);
                    oppose = Cut((right ? -spin : spin) / Opposed, 0f, 40f);
                }
                else if (joint == 0)
                {
                    splay[finger - 1] = Cut((right ? swing : -swing) / Splayed, -1f, 30f);
                    // A knuckle cannot spin, so any spin counts as a reading that could not be
                    // held.
                    off = MathF.Max(off, MathF.Abs(spin) * (180f / MathF.PI));
                }
                else
                    off = MathF.Max(off, MathF.Max(MathF.Abs(swing), MathF.Abs(spin)) * (180f / MathF.PI));

                // The next joint is read against this joint's turn as given, not against the turn
                // held by the reading.
                walk = local;
            }
        }

        return off;
    }

    // Each joint's bend at a full bend, and each joint's range, in degrees: the fingers' and the thumb's.
    private static readonly float[] Finger = [80f, 95f, 60f], Thumb = [20f, 40f, 55f];
    /// <summary>
    /// Each full bend lies within its joint's range: an index knuckle fully bent is 80 / 90 ≈ 0.89
    /// of its range.
    /// </summary>
    private static readonly float[] FingerRange = [90f, 110f, 80f], ThumbRange = [45f, 60f, 80f];
}
