// Stand-in for the game's PUI_GameEventLog_Item (one line of the chat and event log), written from ForgeCore's callers.
using TMPro;
using UnityEngine;

public class PUI_GameEventLog_Item : MonoBehaviour
{
    public PUI_GameEventLog_Item(nint pointer) : base(pointer) { }
    public PUI_GameEventLog_Item() : base(0) { }

    public TextMeshPro m_text;
    public Color m_colorChatMsgIn = Color.white;
    public Color m_colorChatMsgOut = Color.white;
    public Color m_colorGameEvent = Color.white;
    public Color m_colorAlert = new Color(1f, 0f, 0f, 1f);
    public Color m_colorPositivePop = new Color(0f, 1f, 0f, 1f);
}
