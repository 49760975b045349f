// Stand-in for the game's LG_ComputerTerminalCommandInterpreter, written from ForgeCore's callers.
using System.Runtime.CompilerServices;

namespace LevelGeneration;

/// <summary>A terminal's command interpreter.</summary>
public class LG_ComputerTerminalCommandInterpreter : Il2CppSystem.Object
{
    public LG_ComputerTerminalCommandInterpreter(nint pointer) : base(pointer) { }
    public LG_ComputerTerminalCommandInterpreter() : base(0) { }

    /// <summary>The commands received, oldest first.</summary>
    public readonly List<(TERM_Command Command, string InputLine)> Received = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReceiveCommand(TERM_Command cmd, string inputLine, string param1, string param2) => Received.Add((cmd, inputLine));
}
