namespace ForgeVisual;

/// <summary>What a rig is: a whole body, or first-person arms only.</summary>
public enum RigShape
{
    Body,
    Arms,
}
