// Stand-in for the game's CM_ScrollWindowHeader, written from ForgeCore's callers.
using System.Runtime.CompilerServices;

namespace CellMenu;

/// <summary>A tab of a scroll window: a press calls its window back with the tab's index.</summary>
public class CM_ScrollWindowHeader : CM_Item
{
    public CM_ScrollWindowHeader(nint pointer) : base(pointer)
    {
    }

    public CM_ScrollWindowHeader() : base(0)
    {
    }

    public int m_index;
    public Il2CppSystem.Action<int> m_onClick;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnBtnPress()
    {
        base.OnBtnPress();
        m_onClick?.Invoke(m_index);
    }
}
