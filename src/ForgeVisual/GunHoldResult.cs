namespace ForgeVisual;

/// <summary>
/// A solved gun hold: the model's scale and origin under the holder, the right and left hand
/// targets (holder space), and the length the model is shown at.
/// </summary>
public struct GunHoldResult
{
    public float Scale;
    public System.Numerics.Vector3 Origin;
    public GunFrame Right;
    public GunFrame Left;
    public float ShownLength;
}
