// Stand-in for the game's LG_ComputerTerminalCommandInterpreter, written from ForgeCore's callers.
using System.Runtime.CompilerServices;

namespace LevelGeneration;

/// <summary>A terminal's command interpreter.</summary>
public class LG_ComputerTerminalCommandInterpreter : Il2CppSystem.Object
{
    public LG_ComputerTerminalCommandInterpreter(nint pointer) : base(pointer) { }
    public LG_ComputerTerminalCommandInterpreter() : base(0) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReceiveCommand(TERM_Command cmd, string inputLine, string param1, string param2)
    {
    }

    /// <summary>The lines on the screen, oldest first.</summary>
    public Il2CppSystem.Collections.Generic.List<string> m_screenBuffer = new();

    public int m_maxLines = 20;

    public void AddOutput(TerminalLineType type, string line, float time) => m_screenBuffer.Add(line);

    public void AddOutput(string line, bool spacing) => m_screenBuffer.Add(line);

    public void UpdateTerminalScreen(string inputLine)
    {
    }

    public void ClearOutputQueueAndScreenBuffer() => m_screenBuffer.Clear();

    /// <summary>The line split into screen rows of at most 60 characters.</summary>
    public List<TerminalLine> GetLinebreakedLines(string line, int indent, bool extraSpacing)
    {
        var rows = new List<TerminalLine>();
        for (var start = 0; start < line.Length || start == 0; start += 60)
        {
            rows.Add(new TerminalLine { Text = line.Substring(start, System.Math.Min(60, line.Length - start)) });
            if (line.Length == 0) break;
        }

        return rows;
    }

    /// <summary>One screen row.</summary>
    public struct TerminalLine
    {
        public string Text;
    }
}
