/*
 * Defines a fixed fifty-bone rig as parallel tables indexed by bone number: names, parent indices,
 * rest rotations relative to the parent, and rest offsets. From these it derives each bone's rest
 * world rotation, the inverse of that rotation, and its rest position by walking the parent chain
 * from the hip. The derived tables are static field initializers, so they are filled in
 * declaration order on first use. Parent, Pose and Offset come before RestWorld and RestPosition,
 * which read them, and moving a derived field above its inputs would make it read unset arrays.
 * Callers get rest points and directions with the x sign swapped, and Mirror gives the rotation
 * counterpart of that swap.
 */
using System.Numerics;

namespace ForgeVisual;

/// <summary>
/// The rig a clip's rotations are named against.
/// </summary>
public static class ClipRig
{
    /// <summary>Fifty bones, and a clip file names every one.</summary>
    public const int Count = 50;

    /// <summary>Bones 0..19: the body. Bones 20..49 are fingers.</summary>
    public const int BodyCount = 20;

    /// <summary>The shortest bone length that still gives a direction.</summary>
    internal const float ShortestBone = 0.005f;

    /// <summary>The hip's height at rest.</summary>
    public const float HipHeight = 1.04f;

    /// <summary>
    /// Named indices into the per-bone tables, each matching the position of its name in Names; for
    /// example, Spine0 = 7 is "spine0". Only the hip, spine, arm, neck and head bones have one; the
    /// legs (1 to 6) and the fingers do not.
    /// </summary>
    internal const int Hip = 0;
    internal const int Spine0 = 7;
    internal const int Spine1 = 8;
    internal const int Spine2 = 9;
    /// <summary>
    /// Each arm hangs off Spine2 (9) through its shoulder: left is 10 to 13 and right is 14 to 17.
    /// The hands 13 and 17 are the parents of the left and right finger chains.
    /// </summary>
    internal const int LeftShoulder = 10;
    internal const int LeftUpperArm = 11;
    internal const int LeftLowerArm = 12;
    internal const int LeftHand = 13;
    internal const int RightShoulder = 14;
    internal const int RightUpperArm = 15;
    internal const int RightLowerArm = 16;
    internal const int RightHand = 17;
    /// <summary>
    /// Neck's parent is Spine2 and Head's parent is Neck, which ends the body bones at index 19,
    /// one below BodyCount.
    /// </summary>
    internal const int Neck = 18;
    internal const int Head = 19;

    /// <summary>
    /// Each bone's position at rest: its parent's position plus its offset, rotated
    /// by the parent's rest world rotation.
    /// </summary>
    private static Vector3[] BuildRestPosition()
    {
        // Fills positions in one forward pass. This works only because every bone's parent has a
        // lower index than the bone, so position[Parent[i]] is already set; if a child came before
        // its parent, the loop would read a zero vector.
        var position = new Vector3[Count];
        // The hip's offset is its absolute position. Down the spine every rest rotation is
        // identity, so Spine0, Spine1 and Spine2 sit at heights 1.04 + 0.11 = 1.15, then 1.26 and
        // 1.37.
        for (int i = 0; i < Count; i++)
            position[i] = Parent[i] < 0 ? Offset[i] : position[Parent[i]] + Vector3.Transform(Offset[i], RestWorld[Parent[i]]);
        // RestPosition is built from this once and is read by RestPoint, RestDirection and
        // LegHeight, which takes the feet as bones 3 and 6.
        return position;
    }

    /// <summary>A bone's position at rest with the x sign swapped.</summary>
    internal static Vector3 RestPoint(int joint) { var p = RestPosition[joint]; return new Vector3(-p.X, p.Y, p.Z); }

    /// <summary>The rest direction from one bone to another, the x sign swapped as in <see cref="RestPoint"/>.</summary>
    public static Vector3 RestDirection(int from, int to)
    {
        // Works in unswapped rest space and negates x only afterwards, so the result equals the
        // normalized difference of the two RestPoint values. Two bones at the same rest position
        // give a zero difference and a NaN result.
        var d = Vector3.Normalize(RestPosition[to] - RestPosition[from]);
        return new Vector3(-d.X, d.Y, d.Z);
    }

    /// <summary>
    /// Composes rest world rotations as world[parent] * Pose[i], so each bone's local rest rotation
    /// is applied inside its parent's. Like BuildRestPosition, it relies on every parent having a
    /// lower index than its child.
    /// </summary>
    private static Quaternion[] BuildRestWorld()
    {
        var world = new Quaternion[Count];
        // Normalizing each product keeps the rotations unit length along the longest chains, such
        // as hip to a thumb tip: eleven bones and ten products. The hip's world rotation is taken
        // from its Pose entry, which is identity.
        for (int i = 0; i < Count; i++)
            world[i] = Parent[i] < 0 ? Pose[i] : Quaternion.Normalize(world[Parent[i]] * Pose[i]);
        return world;
    }

    /// <summary>A rotation with its y and z components negated.</summary>
    internal static Quaternion Mirror(Quaternion q) => new(q.X, -q.Y, -q.Z, q.W);

    /// <summary>Each bone's name, as the file records it.</summary>
    public static readonly string[] Names =
    {
        "hip", "leftUpperLeg", "leftLowerLeg", "leftFoot",
        "rightUpperLeg", "rightLowerLeg", "rightFoot",
        "spine0", "spine1", "spine2",
        "leftShoulder", "leftUpperArm", "leftLowerArm", "leftHand",
        "rightShoulder", "rightUpperArm", "rightLowerArm", "rightHand",
        "neck", "head",
        "leftThumb1", "leftThumb2", "leftThumb3",
        "leftIndex1", "leftIndex2", "leftIndex3",
        "leftMiddle1", "leftMiddle2", "leftMiddle3",
        "leftRing1", "leftRing2", "leftRing3",
        "leftPinky1", "leftPinky2", "leftPinky3",
        "rightThumb1", "rightThumb2", "rightThumb3",
        "rightIndex1", "rightIndex2", "rightIndex3",
        "rightMiddle1", "rightMiddle2", "rightMiddle3",
        "rightRing1", "rightRing2", "rightRing3",
        "rightPinky1", "rightPinky2", "rightPinky3",
    };

    /// <summary>Each bone's parent, by index; the hip has none.</summary>
    public static readonly int[] Parent =
    {
        -1,
        0, 1, 2,
        0, 4, 5,
        0, 7, 8,
        9, 10, 11, 12,
        9, 14, 15, 16,
        9, 18,
        13, 20, 21,
        13, 23, 24,
        13, 26, 27,
        13, 29, 30,
        13, 32, 33,
        17, 35, 36,
        17, 38, 39,
        17, 41, 42,
        17, 44, 45,
        17, 47, 48,
    };

    /// <summary>Each bone's rotation relative to its parent at rest.</summary>
    internal static readonly Quaternion[] Pose =
    {
        Quaternion.Identity,
        new(0f, 0f, 0.02617695f, 0.9996573f),
        new(0.04361939f, 0f, 0f, 0.9990482f),
        new(0.2756374f, 0f, 0f, 0.9612617f),
        new(0f, 0f, -0.02617695f, 0.9996573f),
        new(0.04361939f, 0f, 0f, 0.9990482f),
        new(0.2756374f, 0f, 0f, 0.9612617f),
        Quaternion.Identity,
        Quaternion.Identity,
        Quaternion.Identity,
        Quaternion.Identity,
        new(0f, 0f, -0.5446391f, 0.8386706f),
        new(0f, -0.199368f, 0f, 0.9799247f),
        new(0.004106232f, 0.07835157f, -0.05217462f, 0.9955511f),
        Quaternion.Identity,
        new(0f, 0f, 0.5446391f, 0.8386706f),
        new(0f, 0.199368f, 0f, 0.9799247f),
        new(0.07835157f, 0.004106232f, -0.9955511f, 0.05217462f),
        new(0.1736482f, 0f, 0f, 0.9848078f),
        new(-0.1736482f, 0f, 0f, 0.9848078f),
        new(0.4516838f, 0.2627186f, 0.4430338f, 0.7284791f),
        new(-0.06915969f, 0.1302082f, 0.009105047f, 0.9890298f),
        new(-0.1564345f, 0f, 0f, 0.9876884f),
        new(0.07993007f, 0.6635878f, 0.07648233f, 0.7398735f),
        new(0.04361939f, 0f, 0f, 0.9990482f),
        new(0.06975647f, 0f, 0f, 0.9975641f),
        new(0.08766547f, 0.6894805f, -0.08465756f, 0.7139779f),
        new(0.0348995f, 0f, 0f, 0.9993908f),
        new(0f, 0f, 0f, 1f),
        new(0.08901865f, 0.7250969f, -0.09546082f, 0.6761638f),
        new(0.08715574f, 0f, 0f, 0.9961947f),
        new(0f, 0f, 0f, 1f),
        new(-0.03088048f, 0.7690083f, -0.2114386f, 0.602467f),
        new(0.08715574f, 0f, 0f, 0.9961947f),
        new(0f, 0f, 0f, 1f),
        new(-0.2627186f, -0.4516838f, -0.7284791f, -0.4430338f),
        new(-0.06915969f, -0.1302082f, -0.009105047f, 0.9890298f),
        new(-0.1564345f, 0f, 0f, 0.9876884f),
        new(-0.6635879f, -0.07993009f, -0.7398736f, -0.0764823f),
        new(0.04361939f, 0f, 0f, 0.9990482f),
        new(0.06975647f, 0f, 0f, 0.9975641f),
        new(-0.6894805f, -0.08766547f, -0.7139779f, 0.08465756f),
        new(0.0348995f, 0f, 0f, 0.9993908f),
        new(0f, 0f, 0f, 1f),
        new(0.7250969f, 0.08901865f, 0.6761638f, -0.09546082f),
        new(0.08715574f, 0f, 0f, 0.9961947f),
        new(0f, 0f, 0f, 1f),
        new(0.7690083f, -0.03088048f, 0.602467f, -0.2114386f),
        new(0.08715574f, 0f, 0f, 0.9961947f),
        new(0f, 0f, 0f, 1f),
    };

    /// <summary>Each bone's rest rotation in the rig's frame, composed down from the hip.</summary>
    internal static readonly Quaternion[] RestWorld = BuildRestWorld();

    /// <summary>The inverses of <see cref="RestWorld"/>.</summary>
    internal static readonly Quaternion[] RestWorldInverse =
        Array.ConvertAll(RestWorld, Quaternion.Inverse);

    /// <summary>Each bone's offset from its parent at rest.</summary>
    internal static readonly Vector3[] Offset =
    {
        new(0f, 1.04f, 0f),
        new(0.09999999f, 0f, 0f),
        new(0f, -0.49f, 0f),
        new(0f, -0.44f, 0f),
        new(-0.09999999f, 0f, 0f),
        new(0f, -0.49f, 0f),
        new(0f, -0.44f, 0f),
        new(0f, 0.11f, 0f),
        new(0f, 0.11f, 0f),
        new(0f, 0.11f, 0f),
        new(0.03f, 0.19f, 0f),
        new(0.18f, 0f, 0f),
        new(0.33f, 0f, 0f),
        new(0.29f, 0f, 0f),
        new(-0.03f, 0.19f, 0f),
        new(-0.18f, 0f, 0f),
        new(-0.33f, 0f, 0f),
        new(-0.29f, 0f, 0f),
        new(0f, 0.275f, 0.02499937f),
        new(0f, 0.1f, 0f),
        new(0.042f, -0.013f, 0.027f),
        new(-2.531308e-16f, 6.772361e-17f, 0.056f),
        new(-6.723788e-17f, -1.681988e-16f, 0.041f),
        new(0.1097946f, -0.01f, 0.04661564f),
        new(-7.549517e-17f, -1.512679e-16f, 0.06f),
        new(1.110223e-16f, -1.89293e-16f, 0.036f),
        new(0.12421f, -1.421085e-16f, 0.0170297f),
        new(-1.140754e-16f, -1.528573e-16f, 0.056f),
        new(-4.996003e-17f, -2.63678e-18f, 0.038f),
        new(0.1198904f, 0f, -0.01013904f),
        new(5.884182e-17f, -3.406997e-17f, 0.055f),
        new(-3.330669e-18f, 2.987194e-17f, 0.032f),
        new(0.1102943f, 0.0004419575f, -0.0334068f),
        new(1.873501e-17f, 1.022533e-16f, 0.044f),
        new(1.582068e-17f, -2.252105e-17f, 0.025f),
        new(0.042f, 0.013f, 0.027f),
        new(-3.308465e-16f, 8.326673e-17f, 0.056f),
        new(-8.049117e-17f, -1.64313e-16f, 0.041f),
        new(0.1097946f, 0.01f, 0.04661564f),
        new(7.105427e-17f, -1.421085e-16f, 0.06f),
        new(-2.220446e-17f, 1.609823e-17f, 0.036f),
        new(0.12421f, 2.842171e-16f, 0.0170297f),
        new(1.04361e-16f, -2.332856e-16f, 0.056f),
        new(2.442491e-17f, -5.310335e-16f, 0.038f),
        new(0.1198904f, -1.421085e-16f, -0.01013904f),
        new(1.421085e-16f, -2.131628e-16f, 0.055f),
        new(-3.552714e-17f, -4.973799e-16f, 0.032f),
        new(0.1102943f, -0.0004419575f, -0.0334068f),
        new(5.828671e-18f, -2.206568e-17f, 0.044f),
        new(1.100509e-16f, -1.351697e-16f, 0.025f),
    };

    /// <summary>Each bone's position at rest.</summary>
    private static readonly Vector3[] RestPosition = BuildRestPosition();

    /// <summary>
    /// The hip's height above the mean height of the two feet at rest.
    /// </summary>
    public static readonly float LegHeight = HipHeight
        - (RestPosition[3].Y + RestPosition[6].Y) / 2;
}
