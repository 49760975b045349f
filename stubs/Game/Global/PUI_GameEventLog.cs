// Stand-in for the game's PUI_GameEventLog, written from ForgeCore's callers.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The in-level event log.</summary>
public class PUI_GameEventLog : MonoBehaviour
{
    public PUI_GameEventLog(nint pointer) : base(pointer) { }
    public PUI_GameEventLog() : base(0) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddLogItem(string log, eGameEventChatLogType type)
    {
    }

    /// <summary>The log's lines as the game shows them, oldest first.</summary>
    public Il2CppSystem.Collections.Generic.List<PUI_GameEventLog_Item> m_logItems = new();
    public float m_logItemHeight = 20f;
    /// <summary>Where the lines are aligned from.</summary>
    public Transform m_itemAlign;
    /// <summary>What the typing line ends with while the caret blinks on.</summary>
    public string m_blinkSuffix = "_";
    /// <summary>The typing line.</summary>
    public TMPro.TextMeshPro m_inputText;
    public GameObject m_logItemPrefab;
}
