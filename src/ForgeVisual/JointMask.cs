using System.Numerics;

namespace ForgeVisual;

/// <summary>Which joints a pose's animation governs, person by person.</summary>
public sealed class JointMask
{
    /// <summary>
    /// Each entry is either a joint list or a bone path, never both. Resolve tells the two kinds
    /// apart by which one is null.
    /// </summary>
    private readonly List<(int[]? Joints, string? Path, bool Subtree, float Weight)> _entries = new();

    /// <summary>Everything: the pose's own pose at full strength.</summary>
    public static JointMask FullBody => new JointMask().Add(BodyPart.Pelvis).Add(BodyPart.Torso).Add(BodyPart.HeadNeck).Add(BodyPart.LeftArm).Add(BodyPart.RightArm).Add(BodyPart.LeftLeg).Add(BodyPart.RightLeg);

    /// <summary>Arms and head, with the spine blended in more strongly towards the chest.</summary>
    public static JointMask UpperBody => new JointMask().AddJoints(new[] { 7 }, 0.5f).AddJoints(new[] { 8 }, 0.8f).AddJoints(new[] { 9 }, 1).Add(BodyPart.HeadNeck).Add(BodyPart.LeftArm).Add(BodyPart.RightArm);

    /// <summary>Legs and hips only.</summary>
    public static JointMask LowerBody => new JointMask().Add(BodyPart.Pelvis).Add(BodyPart.LeftLeg).Add(BodyPart.RightLeg);

    /// <summary>
    /// Fifteen consecutive clip joints: Fingers(20) is 20..34 and Fingers(35) is 35..49, so the two
    /// hands' fingers fill joints 20 to 49.
    /// </summary>
    private static int[] Fingers(int first) => Enumerable.Range(first, 15).ToArray();

    /// <summary>
    /// The four arm joints from first, then that side's fingers: Arm(10, 20) is 10..13 followed by
    /// 20..34.
    /// </summary>
    private static int[] Arm(int first, int fingers) =>
        Enumerable.Range(first, 4)
            .Concat(Fingers(fingers)).ToArray();

    /// <summary>The rig's own joints a body part is, in the body's kinematic order.</summary>
    public static int[] Joints(BodyPart part) => part switch
    {
        BodyPart.LeftHand => new[] { 13 },
        BodyPart.RightHand => new[] { 17 },
        BodyPart.LeftFingers => Fingers(20),
        BodyPart.RightFingers => Fingers(35),
        BodyPart.LeftForearm => new[] { 12 },
        BodyPart.RightForearm => new[] { 16 },
        BodyPart.LeftArm => Arm(10, 20),
        BodyPart.RightArm => Arm(14, 35),
        BodyPart.HeadNeck => new[] { 18, 19 },
        BodyPart.Torso => new[] { 7, 8, 9 },
        BodyPart.Pelvis => new[] { 0 },
        BodyPart.LeftLeg => new[] { 1, 2, 3 },
        BodyPart.RightLeg => new[] { 4, 5, 6 },
        _ => throw new ArgumentOutOfRangeException(nameof(part)),
    };

    public JointMask Add(BodyPart part, float weight = 1) => AddJoints(Joints(part), weight);

    /// <summary>A named bone and, if its subtree, everything under it. Reaches the rig's own skeleton by <c>name</c>, whatever part it folds into.</summary>
    public JointMask AddPath(string path, bool subtree = true, float weight = 1)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("A mask path names a bone.", nameof(path));
        }

        _entries.Add((null, path, subtree, Check(weight)));
        return this;
    }

    public JointMask AddJoints(int[] joints, float weight)
    {
        _entries.Add((joints, null, false, Check(weight)));
        return this;
    }

    private static float Check(float weight)
    {
        // Written as negations so that NaN, which fails both comparisons, is refused too.
        if (!(weight >= 0) || !(weight <= 1))
        {
            throw new ArgumentOutOfRangeException(nameof(weight), "A mask weight is from 0 to 1.");
        }

        return weight;
    }

    /// <summary>Fills <paramref name="into"/> with one weight per clip joint (50), each joint the strongest member naming it; <paramref name="underPath"/> tells which joints a path member reaches.</summary>
    public void Resolve(float[] into, Func<int, string, bool, bool> underPath)
    {
        // Fixed at 50 because the indices Joints hands out run from 0 to 49.
        if (into.Length != ClipRig.Count)
        {
            throw new ArgumentException("One weight per clip joint.", nameof(into));
        }

        // Cleared first so a joint no member names ends at 0 and nothing from an earlier call
        // survives.
        Array.Clear(into);

        foreach (var (joints, path, subtree, weight) in _entries)
        {
            if (joints is not null)
            {
                foreach (int k in joints)
                {
                    // Max, not sum or last-wins: overlapping members keep the strongest. Torso at
                    // 1 plus AddJoints({7}, 0.5) leaves joint 7 at 1, in either order.
                    into[k] = Math.Max(into[k], weight);
                }

                continue;
            }

            // A path member asks the callback about every clip joint, because only the caller
            // knows the rig's bone names.
            for (int j = 0; j < ClipRig.Count; j++)
            {
                if (underPath(j, path!, subtree))
                {
                    into[j] = Math.Max(into[j], weight);
                }
            }
        }
    }
}
