using System;
using CellMenu;
using ForgeUI.Internal;
using GameData;
using UnityEngine;

namespace ForgeUI;

/// <summary>
/// The confirmation window on the game's menu bar: a title, the question's
/// text, and two buttons. It follows the bar that is shown and rebuilds itself
/// when the question or the bar changes.
/// </summary>
internal static class ConfirmWindow
{
    static readonly Vector2 Size = new(760f, 300f);
    static readonly Color Plate = new(0.05f, 0.06f, 0.07f, 1f);
    static MenuBarPage _page;
    static CM_MenuBar _bar;
    static int _version = -1;
    static bool _closing;

    internal static bool Open => _page is { IsOpen: true };

    /// <summary>
    /// Opens, replaces, or closes the window so it shows the question that is
    /// waiting now, on the bar that is shown now.
    /// </summary>
    internal static void Follow()
    {
        var queue = ConfirmDialogs.Queue;
        // Nothing to do while the same question stays on a bar that still exists and is shown.
        if (_page is not null && _version == queue.Version && _bar != null
            && !_bar.WasCollected && _bar.gameObject.activeInHierarchy) return;

        // The old window goes first, so at most one window exists, and none is left behind when no
        // bar is shown.
        Close();
        var bar = MenuBar.ActiveBar();
        if (bar == null) return;

        try
        {
            Build(bar, queue.Current);
        }
        catch (Exception error)
        {
            // A build that threw midway leaves a half-made window and a flag
            // that says it opened; the next frame would find that flag set,
            // see nothing to rebuild, and never try again.
            Close();
            Plugin.Error("ui-confirmation-window-could-not-be-opened", $"The confirmation window could not be opened (the question waits): {error}");
            return;
        }
        // The version is recorded only after a build that finished. After a failure it stays -1,
        // so the next call tries again.
        _version = queue.Version;
    }

    static void Build(CM_MenuBar bar, ConfirmQuestion question)
    {
        _bar = bar;
        var window = MenuBar.CreateWindow(bar, RichText.Plain(question.TitleText), Size,
            out var panel, out var body);
        _page = new MenuBarPage("ForgeUI/Confirm", question.Mod.Texts, window, panel, body,
            Cancelled, null) { Bar = bar };

        _page.AddRect(-24f, 24f, body.x + 48f, body.y + 48f, Plate);
        var text = question.BodyText;
        if (text.Length > 0)
            _page.AddText(UIText.Plain(text));
        // The No button is placed first, at the right edge. Yes stands 40 units to its left. With
        // body.x 700 and No 120 wide, No's right edge is at 680 and Yes's right edge is at 520.
        var noWidth = AddButton(question.NoText, body.x - 20f, -body.y + 10f, ConfirmAnswer.Cancel);
        AddButton(question.YesText, body.x - 20f - noWidth - 40f, -body.y + 10f, ConfirmAnswer.Confirm);
        _page.Show();
        _page.Raise(20);
    }

    /// <summary>
    /// A button placed by its right edge along the window's bottom. Returns
    /// its width, so the next one can stand to its left.
    /// </summary>
    static float AddButton(string text, float right, float bottom, ConfirmAnswer answer)
    {
        var button = _page.AddButton(UIText.Plain(RichText.Plain(text)), 0f, 0f,
            () => Answer(answer), 320f);
        var width = button.GetSize().x;
        // The button was made at the origin and is moved once its width is known, so its right
        // edge lands on the given right edge.
        button.transform.localPosition = new Vector3(right - width, bottom + 30f, 0f);
        return width;
    }

    /// <summary>
    /// Closes first, then settles the question: the next question's window
    /// opens behind no window of this one.
    /// </summary>
    static void Answer(ConfirmAnswer answer)
    {
        Close();
        ConfirmDialogs.Queue.Answer(answer);
    }

    /// <summary>
    /// The page's own close: it cancels the question, unless the window is
    /// already being closed from here.
    /// </summary>
    static void Cancelled()
    {
        // Destroying the page in Close can call back here. Without the guard, the question would
        // be answered a second time.
        if (_closing) return;
        Close();
        ConfirmDialogs.Queue.Answer(ConfirmAnswer.Cancel);
    }

    internal static void Close()
    {
        if (_page is null) return;
        _closing = true;
        try { _page.Destroy(); }
        catch (Exception error) { Plugin.Error("ui-closing-confirmation-window-failed", $"Closing the confirmation window failed: {error}"); }
        finally { _page = null; _bar = null; _version = -1; _closing = false; }
    }
}
