// Stand-in for the game's pItemData, written from ForgeCore's callers.

/// <summary>An item's replicated data.</summary>
public struct pItemData
{
    public uint itemID_gearCRC;

    public Player.InventorySlot slot;

    public LevelGeneration.LG_LayerType originLayer;

    public AIGraph.pCourseNode originCourseNode;

    public Player.pItemData_Custom custom;
}
