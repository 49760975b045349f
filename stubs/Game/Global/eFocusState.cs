// Stand-in for the game's focus states (eFocusState), written from ForgeCore's callers.
public enum eFocusState
{
    FPS,
    StateGame,
    ComputerTerminal,
    Hacking,
    InElevator,
    ItemInspect,
    ItemInspectFromGear,
    PopupPage,
}
