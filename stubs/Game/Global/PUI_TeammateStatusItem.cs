// Stand-in for the game's PUI_TeammateStatusItem, written from ForgeCore's callers.
using UnityEngine;

/// <summary>A teammate's status on the HUD, with the colours of its notices.</summary>
public class PUI_TeammateStatusItem : MonoBehaviour
{
    public PUI_TeammateStatusItem(nint pointer) : base(pointer) { }
    public PUI_TeammateStatusItem() : base(0) { }

    public Color m_noticeDowned = new Color(1f, 0f, 0f, 1f);
    public Color m_noticeGrabbed = new Color(1f, 0f, 0f, 1f);
    public Color m_noticeAmmoLow = new Color(1f, 0.92f, 0.016f, 1f);
}
