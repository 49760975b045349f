// Stand-in for the game's LG_ComputerTerminal, written from ForgeCore's callers.

namespace LevelGeneration;

/// <summary>A terminal: its state, its typed line and its command screen.</summary>
public class LG_ComputerTerminal : UnityEngine.MonoBehaviour
{
    public LG_ComputerTerminal(nint pointer) : base(pointer)
    {
    }

    public LG_ComputerTerminal() : base(0)
    {
    }

    public LG_ComputerTerminalCommandInterpreter m_command;

    public string m_currentLine = "";

    public void SyncChangeState(TERM_State state, Player.PlayerAgent user)
    {
    }

    public void SyncIncomingTerminalString(string line) => m_currentLine = line;
}
