// Stand-in for the game's CarryItemPickup_Core, written from ForgeCore's callers.

/// <summary>A carried level item lying in the level.</summary>
public class CarryItemPickup_Core : LevelGeneration.ItemInLevel
{
    public CarryItemPickup_Core(nint pointer) : base(pointer)
    {
    }

    public CarryItemPickup_Core() : base(0)
    {
    }

    public UnityEngine.MonoBehaviour m_interactComp;
}
