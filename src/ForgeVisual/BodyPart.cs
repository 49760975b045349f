namespace ForgeVisual;

/// <summary>A part of a body that a joint mask names.</summary>
public enum BodyPart
{
    Pelvis,
    Torso,
    HeadNeck,
    LeftArm,
    RightArm,
    LeftLeg,
    RightLeg,
    LeftHand,
    RightHand,
    LeftForearm,
    RightForearm,
    LeftFingers,
    RightFingers,
}
