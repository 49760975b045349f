// Stand-in for the game's CM_Tooltip, written from ForgeCore's callers.
using System.Runtime.CompilerServices;

namespace CellMenu;

/// <summary>A page's tooltip: the info it shows.</summary>
public class CM_Tooltip : UnityEngine.MonoBehaviour
{
    public CM_Tooltip(nint pointer) : base(pointer)
    {
    }

    public CM_Tooltip() : base(0)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetTooltip(TooltipInfo info)
    {
    }
}
