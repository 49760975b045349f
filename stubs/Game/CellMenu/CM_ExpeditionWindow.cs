// Stand-in for the game's CM_ExpeditionWindow, written from ForgeCore's callers.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace CellMenu;

/// <summary>The expedition window of the rundown menu.</summary>
public class CM_ExpeditionWindow : MonoBehaviour
{
    public CM_ExpeditionWindow(nint pointer) : base(pointer) { }
    public CM_ExpeditionWindow() : base(0) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetVisible(bool visible, bool inMenuBar)
    {
    }
}
