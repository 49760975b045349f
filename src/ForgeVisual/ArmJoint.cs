using System;
using UnityEngine;

namespace ForgeVisual;

/// <summary>
/// Which of the twenty-six joints of an arm a drive means: the upper arm, the forearm and the hand, fifteen finger joints, and up to four twist copies on each of the forearm and the upper arm.
/// </summary>
public readonly struct ArmJoint : IEquatable<ArmJoint>
{
    /// <summary>
    /// The most twist copies a single bone may carry.
    /// </summary>
    public const int MaxTwists = 4;

    /// <summary>
    /// Index layout: 0 to 2 are the upper arm, forearm and hand, 3 to 17 the fingers, 18 to 21 the
    /// forearm twists and 22 to 25 the upper arm twists.
    /// </summary>
    internal const int FirstFinger = 3, FirstForearmTwist = 18, FirstUpperTwist = 22, Count = 26;

    internal readonly int Index;

    private ArmJoint(int index) => Index = index;

    /// <summary>
    /// A finger's joint: finger 0 to 4 is the thumb to the little finger, joint 0 is nearest the hand.
    /// </summary>
    public static ArmJoint Finger(int finger, int joint)
    {
        // Casting to uint turns a negative value huge, so one comparison covers both ends.
        if ((uint)finger > 4 || (uint)joint > 2)
            throw new ArgumentOutOfRangeException(nameof(finger), "a finger is 0 to 4 and its joint 0 to 2");
        // For example, finger 1 and joint 2 give 3 + 3 + 2 = 8.
        return new ArmJoint(FirstFinger + finger * 3 + joint);
    }

    /// <summary>
    /// A twist copy on the forearm: 0 is nearest the elbow.
    /// </summary>
    public static ArmJoint ForearmTwist(int index)
    {
        if ((uint)index >= (uint)MaxTwists)
            throw new ArgumentOutOfRangeException(nameof(index));
        return new ArmJoint(FirstForearmTwist + index);
    }

    /// <summary>
    /// A twist copy on the upper arm: 0 is nearest the shoulder.
    /// </summary>
    public static ArmJoint UpperArmTwist(int index)
    {
        if ((uint)index >= (uint)MaxTwists)
            throw new ArgumentOutOfRangeException(nameof(index));
        return new ArmJoint(FirstUpperTwist + index);
    }

    /// <summary>
    /// default(ArmJoint) has index 0 and so equals UpperArm.
    /// </summary>
    public static readonly ArmJoint UpperArm = new(0), Forearm = new(1), Hand = new(2);

    public bool Equals(ArmJoint other) => Index == other.Index;
    public override bool Equals(object? obj) => obj is ArmJoint other && Equals(other);
    /// <summary>
    /// Each index is one joint, so the index is the hash.
    /// </summary>
    public override int GetHashCode() => Index;
}
