namespace ForgeVisual;

/// <summary>How a chain link's turn is limited: within a cone, about one axis, or not at all.</summary>
public enum ChainLimitKind
{
    Cone,
    Hinge,
    Spherical,
}
