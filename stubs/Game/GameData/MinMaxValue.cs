// Stand-in for the game's MinMaxValue, written from ForgeCore's callers.

namespace GameData;

/// <summary>A range of two floats.</summary>
public class MinMaxValue : Il2CppSystem.Object
{
    public MinMaxValue(nint pointer) : base(pointer)
    {
    }

    public MinMaxValue() : base(0)
    {
    }

    public float Min;

    public float Max;
}
