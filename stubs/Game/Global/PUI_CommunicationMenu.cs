// Stand-in for the game's PUI_CommunicationMenu, written from ForgeCore's callers.

/// <summary>The communication menu on the HUD.</summary>
public class PUI_CommunicationMenu : UnityEngine.MonoBehaviour
{
    public PUI_CommunicationMenu(nint pointer) : base(pointer)
    {
    }

    public PUI_CommunicationMenu() : base(0)
    {
    }

}
