// Stand-in for the game's GearSightPartDataBlock, written from ForgeCore's callers.

namespace GameData;

/// <summary>A gun's sight part: its model, where that is authored, and how it is looked through.</summary>
public class GearSightPartDataBlock : GameDataBlockBase<GearSightPartDataBlock>
{
    public GearSightPartDataBlock(nint pointer) : base(pointer)
    {
    }

    public GearSightPartDataBlock() : base(0)
    {
    }

    public GearPartGeneralData General;

    /// <summary>The sight's zoom and the field of view looked through it (0 for the game's default).</summary>
    public int SightZoom;
    public int SightLookFov;
}
