// Stand-in for the game's PUI_BoosterIconActiveDisplay (the active booster icons), written from ForgeCore's callers.
using System.Runtime.CompilerServices;
using UnityEngine;

public class PUI_BoosterIconActiveDisplay : MonoBehaviour
{
    public PUI_BoosterIconActiveDisplay(nint pointer) : base(pointer) { }
    public PUI_BoosterIconActiveDisplay() : base(0) { }

    public CellMenu.CM_BoosterIcon[] m_boosterIcons = System.Array.Empty<CellMenu.CM_BoosterIcon>();
    public BoosterImplant[] m_boosterImplantInstances = System.Array.Empty<BoosterImplant>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateBoosterIconsActiveState()
    {
    }
}

/// <summary>One booster a player wears.</summary>
public class BoosterImplant : Il2CppSystem.Object
{
    public BoosterImplant(nint pointer) : base(pointer) { }
    public BoosterImplant() : base(0) { }

    public uint BoosterImplantID;
}
