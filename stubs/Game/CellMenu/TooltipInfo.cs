// Stand-in for the game's TooltipInfo, written from ForgeCore's callers: a game struct, boxed as Il2CppInterop boxes it.
namespace CellMenu;

/// <summary>What a menu item's tooltip says and where it stands.</summary>
public class TooltipInfo : Il2CppSystem.ValueType
{
    public TooltipInfo(nint pointer) : base(pointer)
    {
    }

    public bool UseTooptip;
    public TooltipPositionType PositionType;
    public string TooltipText;
    public string TooltipHeader;
}
