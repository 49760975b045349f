// Stand-in for the game's PUI_GameEventLog, written from ForgeCore's callers.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The in-level event log.</summary>
public class PUI_GameEventLog : MonoBehaviour
{
    public PUI_GameEventLog(nint pointer) : base(pointer) { }
    public PUI_GameEventLog() : base(0) { }

    /// <summary>The lines added, oldest first.</summary>
    public readonly List<(string Log, eGameEventChatLogType Type)> Lines = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddLogItem(string log, eGameEventChatLogType type) => Lines.Add((log, type));
}
