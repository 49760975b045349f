namespace ForgeVisual;

/// <summary>The joints of the clip rig (<see cref="ClipRig"/>) that IK pauses name, by their index there.</summary>
internal enum GripJoint
{
    Reference = 0,
    Stomach = 7,
    Spine1 = 8,
    Spine2 = 9,
    LeftClavicle = 10,
    LeftShoulder = 11,
    LeftElbow = 12,
    LeftHand = 13,
    RightClavicle = 14,
    RightShoulder = 15,
    RightElbow = 16,
    RightHand = 17,
    Neck = 18,
    Head = 19,
}
