// Stand-in for the game's PUI_WardenIntel, written from ForgeCore's callers.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The in-level Warden intel messages.</summary>
public class PUI_WardenIntel : MonoBehaviour
{
    public PUI_WardenIntel(nint pointer) : base(pointer) { }
    public PUI_WardenIntel() : base(0) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowSubObjectiveMessage(string lastSubObj, string newSubObj, bool isAdditional, float size, float duration)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowPrioritySubObjectiveMessage(string lastSubObj, string newSubObj, bool isAdditional, float size, float duration)
    {
    }

    /// <summary>The panel's text, and the fade-out the last message started; null while the panel is hidden.</summary>
    public TMPro.TextMeshPro m_intelText;
    public Coroutine m_disableCoroutine;

    /// <summary>Whether the panel is up.</summary>
    public bool IsVisible => gameObject.activeSelf && m_disableCoroutine != null;

    /// <summary>Shows a message for some seconds: the panel comes up and a new fade-out starts.</summary>
    public void ShowIntel(string text, float seconds)
    {
        gameObject.SetActive(true);
        SetIntelText(text);
        m_disableCoroutine = new Coroutine();
    }

    /// <summary>Writes the panel's text in place; the fade-out keeps running.</summary>
    public void SetIntelText(string text)
    {
        if (m_intelText != null) m_intelText.text = text;
    }
}
