using System.Collections.Generic;
using ForgeCore;
using HarmonyLib;
using Player;
using TMPro;

namespace ForgeUI;

/// <summary>
/// One weapon name on the inventory lines: hide it, or show other text in its
/// place, and put back what the game wrote when that ends. Hiding turns the
/// line's object off; renaming writes the line's text.
/// </summary>
public sealed class WeaponListLine
{
    // Unforced scans of the inventory lines are at most this often.
    private const float Interval = 0.1f;

    private readonly string _name;
    private readonly UITexts _texts;
    private float _next;
    private bool _hide;

    internal WeaponListLine(string name, UITexts texts)
    {
        _name = name;
        _texts = texts;
        // RenamedTo looks through every claim constructed.
        Claims.Add(this);
    }

    // Which claim, if one, renamed this line, and to what.
    internal static string? RenamedTo(TextMeshPro line)
    {
        foreach (var c in Claims)
            if (c._renamed.Contains(line)) return c._shown;
        return null;
    }

    private readonly HashSet<TextMeshPro> _hidden = new(NativeObjects.Identity);
    private readonly HashSet<TextMeshPro> _renamed = new(NativeObjects.Identity);
    private string _shown = "";
    private UIText? _text;

    /// <summary>Whether the game stops showing this weapon's own name here.</summary>
    public bool Hidden
    {
        get => _hide;
        set
        {
            // Turning it back off puts back what was hidden now rather than on the
            // next scan.
            if (!value)
            {
                // This runs even when not hiding, if lines are still recorded as hidden.
                if (_hide || _hidden.Count > 0) Restore();
                _hide = false;
            }
            else
            {
                _hide = true;
                Scan(true);
            }
        }
    }

    /// <summary>
    /// Text written over this weapon's name wherever a line shows it; null gives
    /// the lines back their name.
    /// </summary>
    public UIText? Text
    {
        get => _text;
        set
        {
            if (value == null)
            {
                if (_text != null || _renamed.Count > 0) PutNamesBack();
                _text = null;
                return;
            }
            _text = value;
            Scan(true);
        }
    }

    private void Scan(bool force = false)
    {
        var now = Frame.UnscaledTime;
        // An unforced call within 0.1 s of the last scan applies nothing until a later scan.
        if (!force && now < _next) return;
        _next = now + Interval;
        var slots = GuiManager.PlayerLayer?.Inventory?.m_inventorySlots;
        if (slots == null) return;

        var text = _text?.In(_texts) ?? "";
        var e = slots.GetEnumerator();
        while (e.MoveNext())
        {
            var line = e.Current.Value?.m_selected_detailedName;
            if (line == null || line.WasCollected) continue;
            var word = line.text;
            var ours = _renamed.Contains(line);
            // && binds tighter than ||: the line holds the name, or it is ours and still shows the
            // text last written.
            var canTouch = word == _name || ours && word == _shown;
            // A line shows this weapon when it holds its name, or the text this
            // claim last wrote over it.
            if (_hide)
            {
                if (canTouch && line.gameObject.activeSelf)
                {
                    line.gameObject.SetActive(false);
                    _hidden.Add(line);
                }
                else if (!canTouch && _hidden.Remove(line) && !line.gameObject.activeSelf)
                    line.gameObject.SetActive(true);
            }

            if (_text == null) continue;

            if (canTouch)
            {
                if (word != text)
                {
                    line.SetText(text, true);
                    // Names are marked dirty only when the text actually changed.
                    UIKit.Inventory.MarkNamesDirty();
                }
                _renamed.Add(line);
            }
            else if (ours)
                _renamed.Remove(line); // the weapon left; the next one is its own
        }
        // _shown moves only after the loop, so within a scan canTouch matches against the text
        // written by the previous scan.
        _shown = text;
    }

    private void Restore()
    {
        foreach (var line in _hidden)
        {
            if (line == null || line.WasCollected || line.gameObject.activeSelf) continue;
            line.gameObject.SetActive(true);
        }
        _hidden.Clear();
    }

    // Writes the weapon's own name back onto every line this claim renamed.
    private void PutNamesBack()
    {
        foreach (var line in _renamed)
        {
            if (line == null || line.WasCollected) continue;
            line.SetText(_name, true);
        }
        _renamed.Clear();
        // With _shown reset, a later scan matches lines by the weapon's name alone.
        _shown = "";
        UIKit.Inventory.MarkNamesDirty();
    }

    private static readonly List<WeaponListLine> Claims = new();
}
