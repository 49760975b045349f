// Stand-in for the game's UFloat16, written from ForgeCore's callers.

/// <summary>A value packed into 16 bits as a share of a maximum.</summary>
public struct UFloat16
{
    public ushort internalValue;

    public float Get(float max) => internalValue / (float)ushort.MaxValue * max;

    public void Set(float value, float max) => internalValue = (ushort)System.Math.Clamp(System.MathF.Round(value / max * ushort.MaxValue), 0f, ushort.MaxValue);
}
