// Stand-in for the game's sound engine wrapper enum AkActionOnEventType (global namespace), written from ForgeCore's
// callers.
public enum AkActionOnEventType
{
    AkActionOnEventType_Stop,
}
