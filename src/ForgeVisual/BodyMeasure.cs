namespace ForgeVisual;

/// <summary>A length measured on a body: across the shoulders, or along one limb.</summary>
public enum BodyMeasure
{
    ShoulderSpan,
    LeftArm,
    RightArm,
    LeftLeg,
    RightLeg,
}
