using System;
using GameData;
using UnityEngine;

namespace ForgeUI;

/// <summary>
/// A one-shot line on the intel panel that disappears after some seconds.
/// </summary>
public sealed class ScreenMessage
{
    public const float DefaultSeconds = 6f;

    private readonly IntPtr _widget;          // the intel panel we wrote to
    private readonly IntPtr _disableCoroutine; // its pending fade-out at the time we wrote
    private string _text;                      // what we wrote last

    private ScreenMessage(string text, IntPtr widget, IntPtr disableCoroutine)
    {
        _text = text;
        _widget = widget;
        _disableCoroutine = disableCoroutine;
    }

    public string Text => _text;

    public static ScreenMessage Show(string text, float? seconds = null)
    {
        var data = new WardenObjectiveEventData
        {
            Type = eWardenObjectiveEventType.None,
            Condition = new WorldEventConditionPair { ConditionIndex = -1 },
            WardenIntel = GameText.Localized(text),
        };
        // Without seconds, Duration keeps whatever the event data starts with.
        if (seconds is { } s) data.Duration = s;

        WorldEventManager.ExecuteEvent(data, 0);
        // Read back at once: null when the panel is not visible or does not hold exactly this
        // text.
        return Capture(text);
    }

    /// <summary>
    /// False while there is no event manager to show messages through.
    /// </summary>
    public static bool Available =>
        WorldEventManager.Current is not null;

    /// <summary>Only when the widget now holds what we just wrote; otherwise null.</summary>
    private static ScreenMessage? Capture(string text)
    {
        var widget = GuiManager.Current?.m_playerLayer?.m_wardenIntel;
        var label = widget?.m_intelText;
        var disable = widget?.m_disableCoroutine;
        // The pending fade-out is recorded too, so a later message with identical text but a
        // different fade-out is told apart from ours.
        return widget == null || widget.WasCollected || !widget.IsVisible || label == null || label.WasCollected
            || !string.Equals(label.text, text, StringComparison.Ordinal) || disable is null || disable.WasCollected
            ? null
            : new ScreenMessage(text, widget.Pointer, disable.Pointer);
    }

    /// <summary>Null once the panel has turned over; then there is no message left to read or change.</summary>
    public string? ReadText()
    {
        if (!Widget(out _, out var label)) return null;

        return label.text;
    }

    /// <summary>
    /// Edit in place: the timer keeps running and nothing flickers; false once someone else has written over it.
    /// </summary>
    public bool TrySetText(string text)
    {
        // Fails when the label no longer holds our last text, even if the panel and fade-out still
        // match.
        if (!Widget(out var widget, out var label) || !string.Equals(label.text, _text, StringComparison.Ordinal)) return false;
        // Unchanged text skips the widget call entirely.
        if (!string.Equals(text, _text, StringComparison.Ordinal)) widget.SetIntelText(text);

        // Later calls compare the label against this new text.
        _text = text;
        return true;
    }

    // Alive, visible, the same panel, and the same pending fade-out as when we wrote to it.
    private bool Widget(out PUI_WardenIntel? widget, out TMPro.TextMeshPro? label)
    {
        widget = GuiManager.Current?.m_playerLayer?.m_wardenIntel;
        label = widget?.m_intelText;
        var disable = widget?.m_disableCoroutine;
        // Pointers are compared rather than wrappers, so a panel or fade-out at a different
        // address counts as a turnover.
        return widget != null && !widget.WasCollected && widget.Pointer == _widget
            && widget.IsVisible && label != null && !label.WasCollected
            && disable is not null && !disable.WasCollected && disable.Pointer == _disableCoroutine;
    }
}
