// Stand-in for the game's CM_TimedButton, written from ForgeCore's callers.
namespace CellMenu;

/// <summary>A button held for a while to act.</summary>
public class CM_TimedButton : CM_Item
{
    public CM_TimedButton(nint pointer) : base(pointer)
    {
    }

    public CM_TimedButton() : base(0)
    {
    }
}
