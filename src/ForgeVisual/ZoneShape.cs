namespace ForgeVisual;

/// <summary>The shape of a <see cref="ZoneVolume"/>. Spheres, cylinders and capsules take their width from the X size.</summary>
public enum ZoneShape
{
    Sphere,
    Capsule,
    Cylinder,
    Cube,
}
