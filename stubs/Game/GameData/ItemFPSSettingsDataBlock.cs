// Stand-in for the game's ItemFPSSettingsDataBlock, written from ForgeCore's callers.
using UnityEngine;

namespace GameData;

/// <summary>How an item is held in first person: its hip and relaxed poses and its camera's field of view.</summary>
public class ItemFPSSettingsDataBlock : GameDataBlockBase<ItemFPSSettingsDataBlock>
{
    public ItemFPSSettingsDataBlock(nint pointer) : base(pointer)
    {
    }

    public ItemFPSSettingsDataBlock() : base(0)
    {
    }

    public Vector3 localPosHip;
    public Vector3 localPosRelaxed;
    public int ItemCameraFOVDefault;
}
