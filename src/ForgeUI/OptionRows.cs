using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using CellMenu;
using HarmonyLib;
using Il2CppInterop.Runtime;
using TMPro;
using UnityEngine;
using ForgeCore;

namespace ForgeUI;

// Copies of the game's own dropdown and on/off settings rows, placed on one of its settings
// pages. Each copy shows the value, the enabled state and the hint its delegates give, and
// every change made on it goes back through those delegates; the game's own settings model
// never sees it.
internal sealed class OptionRows : PageRows
{
    /// <summary>
    /// One copy of a game row, with its source, its Unity objects, and the value, enabled state and
    /// hint it last showed.
    /// </summary>
    private sealed class Row
    {
        internal OptionRows Group;
        internal SettingsRow Source;
        // Below any value, so the first show always writes.
        internal int Shown = int.MinValue;
        /// <summary>
        /// Null until the first show, and set back to null by PressToggle so that the next show
        /// rewrites the toggle whatever its value.
        /// </summary>
        internal bool? ShownEnabled;
        internal CM_SettingsItem Item;
        internal TextMeshPro Title;
        internal int Id;
        internal CM_SettingsEnumDropdownButton Choice;
        internal TextMeshPro Value;
        /// <summary>
        /// The same dictionary is handed to the copy's dropdown as its option list, so Name clears
        /// and refills it in place rather than replacing it.
        /// </summary>
        internal Il2CppSystem.Collections.Generic.Dictionary<int, string> Names;
        internal CM_SettingsToggleButton Toggle;
        internal string Hint;
        internal TooltipInfo Tip;
    }

    // Ids past the game's own setting ids, handed out one per copy.
    private const int FirstId = 1_000_000;
    /// <summary>
    /// Static and never reset, so ids stay unique across all groups and are not reused after
    /// Release.
    /// </summary>
    private static int _nextId = FirstId;

    // Every group's rows, by setting id and by control.
    private static readonly Dictionary<int, Row> ById = new();
    /// <summary>
    /// Keyed by native pointer, because the patches receive fresh wrappers whose only shared
    /// identity is that pointer.
    /// </summary>
    private static readonly Dictionary<nint, Row> ByControl = new();

    private const float RefreshInterval = 0.5f;
    private const float DisabledAlpha = 0.3f;
    private const TooltipPositionType HintPlace = default;

    // The page's current tooltip and whether the pointer is over an item, read from the
    // native objects.
    private static readonly int TooltipField = NativeObjects.FieldOffset<CM_PageBase>("m_tooltip");
    /// <summary>
    /// Read as a single byte; any nonzero value counts as hovering.
    /// </summary>
    private static readonly int HoveringField = NativeObjects.FieldOffset<CM_Item>("m_isHovering");
    // The Unity object's native pointer, zero once the game has destroyed it.
    private static readonly int NativeField = NativeObjects.FieldOffset<UnityEngine.Object>("m_CachedPtr");

    private readonly UIKitMod _mod;
    private readonly SettingsBlock _block;
    private readonly System.Collections.Generic.IReadOnlyList<SettingsRow> _sources;
    private readonly List<Row> _rows = new();
    private readonly Action _onReset;

    private CM_ScrollWindow _window;
    private CM_PageSettings _page;

    /// <summary>
    /// Zero makes the next Update refresh; the patches set it to zero after every change.
    /// </summary>
    private float _nextRefresh;
    private int _titlesVersion = -1;
    private bool _showing;

    // Whether any row has a hint.
    private bool _hinted;

    // The tooltip last set to a row's hint, the row and the text it was set to.
    private nint _tooltip;
    private Row _tooltipRow;
    private string _tooltipText;

    // The last dropdown row seen on any page, for pages that have none of their own.
    private static CM_SettingsItem _seenChoiceRow;
    private static CM_SettingsEnumDropdownButton _seenChoice;

    internal OptionRows(
        UIKitMod mod, string id, SettingsBlock block,
        System.Collections.Generic.IReadOnlyList<SettingsRow> rows, Action onReset)
    {
        _mod = mod;
        Id = id;
        _block = block;
        _sources = rows;
        _onReset = onReset;
    }

    // A readout of the window and of each row's state.
    internal string Readback()
    {
        if (_window == null || _window.WasCollected)
            return Owner + ": the game has not built the window yet";
        // Example: an offset of -120 with a height of 400 reads as showing 120..520.
        var top = Math.Abs(_window.m_posOffset);
        var height = _window.m_windowHeight;
        var text = new StringBuilder(Owner + ": window active=" + _window.gameObject.activeInHierarchy +
            " shows " + top + ".." + (top + height) + " of content " + _window.m_contentContainerHeight +
            ", " + _rows.Count + " of " + _sources.Count + " rows");
        foreach (var row in _rows)
        {
            var item = row.Item;
            text.Append("\n  " + row.Source.GetType().Name);
            if (item == null || item.WasCollected)
            {
                text.Append(" exists=False");
                continue;
            }
            var span = item.PosYStartEnd;
            // The span's ends may be negative; ordered by absolute value. Example: (-300, -250)
            // reads as 250..300.
            float a = Math.Min(Math.Abs(span.x), Math.Abs(span.y));
            float b = Math.Max(Math.Abs(span.x), Math.Abs(span.y));
            text.Append(" exists=True active=" + item.gameObject.activeSelf +
                " shown=" + item.gameObject.activeInHierarchy +
                " y=" + a + ".." + b +
                " height>0=" + (b - a > 0f) +
                " inView=" + (b > top && a < top + height) +
                " text=\"" + row.Title.text + "\"" +
                " hint=\"" + row.Hint + "\"");
        }
        return text.ToString();
    }

    internal string Id { get; }

    internal override PageBuilder Builder => PageBuilder.Submenu;

    internal override CellMenu.eSettingsSubMenuId Page => PageOf(_block);

    internal static CellMenu.eSettingsSubMenuId PageOf(SettingsBlock block) => block switch
    {
        SettingsBlock.AdvancedGraphics => CellMenu.eSettingsSubMenuId.AdvancedGraphics,
        SettingsBlock.Hud => CellMenu.eSettingsSubMenuId.Hud,
        _ => throw new ArgumentOutOfRangeException(nameof(block))
    };

    internal override string Owner => "the settings rows " + Id;

    internal override void Update()
    {
        // Nothing to do before Append has found a template, or once the window is gone.
        if (_window == null || _window.WasCollected || _rows.Count == 0) return;
        try
        {
            var now = Frame.UnscaledTime;
            if (now >= _nextRefresh)
            {
                // The next check is scheduled from now, so checks run at most every 0.5 s.
                _nextRefresh = now + RefreshInterval;
                // Kept between checks, so hint-following stops at most one interval after the
                // window hides.
                _showing = _window.gameObject.activeInHierarchy;
                if (_showing)
                {
                    // Retitled once the texts have changed.
                    if (_titlesVersion != UITexts.Version) Retitle();
                    // With all: false, only values or states that changed are written.
                    foreach (var row in _rows) Show(row, all: false);
                }
            }
            // Every frame while a row has a hint: the tooltip follows the row under the pointer.
            if (_showing && _hinted) FollowTooltip();
        }
        catch (Exception ex) { Plugin.Error("ui-settings-rows-failed-update", Owner + " failed to update: " + ex); }
    }

    // Sets the page's tooltip to the hint of the row under the pointer; a tooltip set for
    // a row the pointer has left is destroyed.
    private void FollowTooltip()
    {
        var tip = Marshal.ReadIntPtr(_page.Pointer, TooltipField);
        // A destroyed tooltip has a zero native pointer; the one remembered is forgotten.
        if (tip == System.IntPtr.Zero || Marshal.ReadIntPtr(tip, NativeField) == System.IntPtr.Zero)
        {
            _tooltip = System.IntPtr.Zero;
            return;
        }
        Row hover = null;
        foreach (var row in _rows)
            if (row.Tip != null && Marshal.ReadByte(row.Item.Pointer, HoveringField) != 0) { hover = row; break; }
        if (hover == null)
        {
            // Only a tooltip this group set is destroyed; one the game set for its own row stays.
            if (_tooltip == tip) UnityEngine.Object.Destroy(new CM_Tooltip(tip).gameObject);
            _tooltip = System.IntPtr.Zero;
            return;
        }
        // Same tooltip, row and text: SetTooltip is not called again.
        if (_tooltip == tip && ReferenceEquals(_tooltipRow, hover) && _tooltipText == hover.Hint) return;
        new CM_Tooltip(tip).SetTooltip(hover.Tip);
        (_tooltip, _tooltipRow, _tooltipText) = (tip, hover, hover.Hint);
    }

    internal override void PageReset()
    {
        // The reset runs first, so the shows below read the reset values.
        _onReset?.Invoke();
        foreach (var row in _rows) Show(row, all: true);
    }

    // Remembers the first dropdown row of a page's content, unless the one remembered is
    // still alive.
    internal static void Seen(Il2CppSystem.Collections.Generic.List<CellMenu.iScrollWindowContent> content)
    {
        if (_seenChoiceRow != null && !_seenChoiceRow.WasCollected &&
            _seenChoice != null && !_seenChoice.WasCollected)
            return;
        for (var c = 0; c < content.Count; c++)
        {
            var item = content[c]?.TryCast<CM_SettingsItem>();
            if (item == null) continue;
            var game = item.GetComponentInChildren<CM_SettingsEnumDropdownButton>(true);
            if (game != null)
            {
                (_seenChoiceRow, _seenChoice) = (item, game);
                return;
            }
        }
    }

    // Copies the page's first dropdown row and first on/off row once for each row of the group.
    internal override void Append(CellMenu.CM_ScrollWindow window, Il2CppSystem.Collections.Generic.List<CellMenu.iScrollWindowContent> content)
    {
        // Rows from an earlier Append are dropped from the maps and the window before new copies
        // are made.
        Release();
        CM_SettingsItem choiceRow = null;
        CM_SettingsItem toggleRow = null;
        CM_SettingsEnumDropdownButton choice = null;
        CM_SettingsToggleButton toggle = null;
        for (var c = 0; c < content.Count; c++)
        {
            var item = content[c]?.TryCast<CM_SettingsItem>();
            if (item == null) continue;
            if (choice == null)
            {
                var game = item.GetComponentInChildren<CM_SettingsEnumDropdownButton>(true);
                // A row with a dropdown is not also checked for an on/off button.
                if (game != null) { (choiceRow, choice) = (item, game); continue; }
            }
            if (toggle == null)
            {
                var button = item.GetComponentInChildren<CM_SettingsToggleButton>(true);
                if (button != null) (toggleRow, toggle) = (item, button);
            }
        }
        // A page without a dropdown of its own borrows the one last seen elsewhere.
        if (choice == null && _seenChoiceRow != null && !_seenChoiceRow.WasCollected &&
            _seenChoice != null && !_seenChoice.WasCollected)
            (choiceRow, choice) = (_seenChoiceRow, _seenChoice);
        var anchor = toggleRow ?? choiceRow;
        // No row is copied, and _window stays null, so Update does nothing.
        if (anchor == null) { Plugin.Error("ui-settings-block-has-no-row", "The game's " + _block + " settings have no dropdown or on/off row to copy; " + Owner + " are not added."); return; }
        _window = window;
        SettingsPages.CopyRows(this, anchor, "ForgeUI.OptionRows." + Id, content, holder =>
        {
            foreach (var source in _sources)
            {
                // A source whose kind has no template gives null; it is logged and skipped, and
                // the other rows are still added.
                var row = source switch
                {
                    SettingsChoice when choice != null =>
                        CopyChoice(choiceRow, choice, holder, source),
                    SettingsToggle when toggle != null =>
                        CopyToggle(toggleRow, toggle, holder, source),
                    _ => null
                };
                if (row == null)
                {
                    Plugin.Error(
                        "ui-settings-block-has-no-row",
                        "The game's " + _block + " settings have no " +
                        (source is SettingsChoice ? "dropdown" : "on/off") + " row to copy; a row of " + Owner + " is not added.");
                    continue;
                }
                _rows.Add(row);
                // Whether any row carries a hint, so that the tooltip is followed.
                _hinted |= source switch { SettingsChoice c => c.Hint != null, SettingsToggle t => t.Hint != null, _ => false };
            }
            // The copies' items in the order of their sources, skipping those not added.
            var views = new List<CM_SettingsItem>();
            foreach (var row in _rows) views.Add(row.Item);
            return views;
        });

        // Writes titles, option names and every row's full state.
        Retitle();
    }

    private Row CopyChoice(CM_SettingsItem template, CM_SettingsEnumDropdownButton game, UnityEngine.Transform holder, SettingsRow source)
    {
        var item = Copy(template, holder, "Choice" + _rows.Count);
        var control = item.GetComponentInChildren<CM_SettingsEnumDropdownButton>(true);
        var row = new Row { Group = this, Source = source, Item = item, Title = item.m_title, Id = _nextId++, Choice = control, Value = control.m_currentValue, Names = new() };
        // The page, popup and receiver are taken from the game's control, so a pick goes through
        // CM_PageSettings, where PickValue catches it by id.
        control.m_basePage = game.m_basePage;
        control.m_popupWindow = game.m_popupWindow;
        control.m_receiver = game.m_receiver;
        control.m_settingId = (eCellSettingID)row.Id;
        // The option list is this row's own dictionary, not the template's.
        control.m_valuesAndName = row.Names;
        // The option names are filled in again whenever the game asks for them.
        control.m_getLocalizations = (Il2CppSystem.Action)new Action(() => Run(row, r => r.Group.Name(r)));
        // The copy's cursor parent is its own item, not the template.
        if (game.m_hasParentCMItem) control.ParentCMItem = new iCellMenuCursorItem(item.Pointer);
        // A fresh cell item id, only when the template's control had one.
        if (game.ID != 0) control.ID = CM_PageBase.NextCellItemID();
        control.m_isSetup = true;
        ById[row.Id] = row;
        ByControl[control.Pointer] = row;
        return row;
    }

    private Row CopyToggle(CM_SettingsItem template, CM_SettingsToggleButton game, UnityEngine.Transform holder, SettingsRow source)
    {
        var item = Copy(template, holder, "Toggle" + _rows.Count);
        var control = item.GetComponentInChildren<CM_SettingsToggleButton>(true);
        var row = new Row { Group = this, Source = source, Item = item, Title = item.m_title, Id = _nextId++, Toggle = control };
        control.m_root = control.transform;
        control.m_settingId = (eCellSettingID)row.Id;
        control.m_receiver = game.m_receiver;
        if (game.m_hasParentCMItem) control.ParentCMItem = new iCellMenuCursorItem(item.Pointer);
        if (game.ID != 0) control.ID = CM_PageBase.NextCellItemID();
        ById[row.Id] = row;
        ByControl[control.Pointer] = row;
        return row;
    }

    private CM_SettingsItem Copy(CM_SettingsItem template, UnityEngine.Transform holder, string name)
    {
        var clone = UnityEngine.Object.Instantiate(template.gameObject, holder);
        clone.name = "ForgeUI.Option." + Id + "." + name; // Tells the copies apart in a debug tree.
        NativeUi.StripLocalization(clone);
        var item = clone.GetComponent<CM_SettingsItem>();
        SettingsPages.Copies.Add(item.Pointer);
        return item;
    }

    private void Release()
    {
        var views = new List<CM_SettingsItem>();
        foreach (var row in _rows)
        {
            // Only a live control's pointer is read when it is removed from ByControl.
            ById.Remove(row.Id);
            UnityEngine.Component control = row.Choice != null ? row.Choice : row.Toggle;
            if (control != null && !control.WasCollected) ByControl.Remove(control.Pointer);
            views.Add(row.Item);
        }
        SettingsPages.Drop(_window, views);
        _rows.Clear();
        _window = null; _hinted = false; _tooltip = System.IntPtr.Zero; _tooltipRow = null;
    }

    private void Retitle()
    {
        // The version is taken first, so a text change during the loop causes another retitle.
        _titlesVersion = UITexts.Version;
        foreach (var row in _rows)
        {
            switch (row.Source)
            {
                case SettingsChoice choice:
                    NativeUi.SetText(row.Title, choice.Title.In(_mod.Texts));
                    Name(row);
                    break;
                case SettingsToggle toggle:
                    NativeUi.SetText(row.Title, toggle.Title.In(_mod.Texts));
                    break;
            }
            // all: true rewrites every part after the new title.
            Show(row, all: true);
        }
    }

    private void Name(Row row)
    {
        // The option names the game's option list is built from.
        if (row.Names == null || row.Source is not SettingsChoice choice) return;
        row.Names.Clear();
        // Key i is the option index, the same value that Get returns and Set receives.
        for (var i = 0; i < choice.Options.Count; i++)
            row.Names.Add(i, choice.Options[i].In(_mod.Texts));
    }

    private void Show(Row row, bool all)
    {
        switch (row.Source)
        {
            case SettingsChoice choice:
                {
                    // No game setting answers to it - its state is the delegates' alone.
                    var value = choice.Get();
                    // Shown starts at int.MinValue, so the first show always writes.
                    if (all || value != row.Shown)
                    {
                        row.Shown = value;
                        // A value past the options shows none and is logged.
                        if ((uint)value < (uint)choice.Options.Count)
                            NativeUi.SetText(row.Value, choice.Options[value].In(_mod.Texts));
                        else
                        {
                            Plugin.Error("ui-settings-choice-value-out-of-range", Owner + ": " + choice.Title.In(_mod.Texts) +
                                " has the value " + value + ", which is none of its " + choice.Options.Count + " options; it shows no option.");
                            NativeUi.SetText(row.Value, "");
                        }
                    }
                    // No Enabled delegate means enabled.
                    var enabled = choice.Enabled?.Invoke() ?? true;
                    if (all || enabled != row.ShownEnabled)
                    {
                        row.ShownEnabled = enabled;
                        row.Choice.SetEnabled(enabled);
                    }
                    break;
                }
            case SettingsToggle toggle:
                {
                    // Stored in Shown as 1 or 0.
                    var value = toggle.Get() ? 1 : 0;
                    var enabled = toggle.Enabled?.Invoke() ?? true;
                    // Nothing is written unless the value or the enabled state changed, or all is
                    // set.
                    if (!all && value == row.Shown && enabled == row.ShownEnabled) break;
                    row.Shown = value; row.ShownEnabled = enabled;
                    row.Toggle.m_value = value == 1;
                    // Called after m_value is set, so the display follows the new value.
                    row.Toggle.OnValueUpdate();
                    if (row.Toggle.m_text != null)
                        row.Toggle.m_text.alpha = enabled ? 1f : DisabledAlpha;
                    break;
                }
        }
        ShowHint(row, all);
    }

    // The row's hint as the tooltip info of its item; an empty hint counts as none, and the
    // info is only rebuilt when the hint's text changes.
    private void ShowHint(Row row, bool all)
    {
        string hint = (row.Source switch { SettingsChoice c => c.Hint, SettingsToggle t => t.Hint, _ => null })?.Invoke()?.In(_mod.Texts);
        // An empty hint counts as none.
        if (hint == "") hint = null;
        if (!all && hint == row.Hint) return;
        row.Hint = hint;
        row.Tip = hint != null
            ? new TooltipInfo(NativeObjects.Zeroed<TooltipInfo>()) { UseTooptip = true, PositionType = HintPlace, TooltipText = hint }
            : null;
        // Without a hint, the item gets blank zeroed info rather than keeping an earlier one.
        row.Item.TooltipInfo = row.Tip ?? new TooltipInfo(NativeObjects.Zeroed<TooltipInfo>());
    }

    /// <summary>
    /// Any exception from a row's delegate is logged, so none escapes into the game's call.
    /// </summary>
    private static void Run(Row row, Action<Row> action) { try { action(row); } catch (Exception ex) { Plugin.Error("ui-settings-row-failed", row.Group.Owner + " failed: " + ex); } }

    /// <summary>
    /// True for controls that are not copies, so the game's method runs; for copies, the row is
    /// shown from its delegates and the game's method is skipped.
    /// </summary>
    private static bool ShowOwn(nint control) { if (!ByControl.TryGetValue(control, out var row)) return true; Run(row, r => r.Group.Show(r, all: true)); return false; }

    // A value picked on one of the copies' dropdowns goes to its delegate, not the game's settings.
    [HarmonyPatch(typeof(CM_PageSettings), nameof(CM_PageSettings.SetIntValue))]
    [PatchGroup(PatchGroup.Settings)]
    private static class PickValue
    {
        [HarmonyPrefix]
        private static bool Prefix(eCellSettingID setting, int value, ref int __result)
        {
            // Any other setting id, or a copy that is not a dropdown, is left to the game.
            if (!OptionRows.ById.TryGetValue((int)setting, out var row) || row.Source is not SettingsChoice choice)
                return true;

            // The game is told that the picked value was set.
            __result = value;
            OptionRows.Run(row, _ => choice.Set(value));
            // The next Update shows the result at once.
            row.Group._nextRefresh = 0f;
            return false;
        }
    }

    // A press on one of the copies' on/off rows flips its delegate's value, unless the row is disabled.
    [HarmonyPatch(typeof(CM_PageSettings), nameof(CM_PageSettings.ToggleValue))]
    [PatchGroup(PatchGroup.Settings)]
    private static class PressToggle
    {
        [HarmonyPrefix]
        private static bool Prefix(eCellSettingID setting, ref bool __result)
        {
            if (!OptionRows.ById.TryGetValue((int)setting, out var row) || row.Source is not SettingsToggle toggle)
                return true;

            // If the row is disabled, or Get fails, the result reported is the current or false
            // value, and Set is not called.
            bool on = false;
            OptionRows.Run(row, r =>
            {
                on = toggle.Get();
                // The enabled state is read afresh at the next show.
                r.ShownEnabled = null;
                if (toggle.Enabled?.Invoke() == false) return;
                toggle.Set(on = !on);
                // Recorded as shown, but the null ShownEnabled still makes the next show rewrite
                // the toggle.
                r.Shown = on ? 1 : 0;
            });
            row.Group._nextRefresh = 0f;
            __result = on;
            return false;
        }
    }

    // The copies show their own values instead of the game's settings'.
    [HarmonyPatch(typeof(CM_SettingsEnumDropdownButton), nameof(CM_SettingsEnumDropdownButton.UpdateValueWithSelected))]
    [PatchGroup(PatchGroup.Settings)]
    private static class ChoiceShow
    {
        [HarmonyPrefix]
        private static bool Prefix(CM_SettingsEnumDropdownButton __instance)
            => OptionRows.ShowOwn(__instance.Pointer);
    }

    [HarmonyPatch(typeof(CM_SettingsToggleButton), nameof(CM_SettingsToggleButton.ResetValue))]
    [PatchGroup(PatchGroup.Settings)]
    private static class ToggleShow
    {
        [HarmonyPrefix]
        private static bool Prefix(CM_SettingsToggleButton __instance)
            => OptionRows.ShowOwn(__instance.Pointer);
    }

    // The option list opened from a copy is headed with the copy's own title.
    [HarmonyPatch(typeof(CM_SettingsEnumDropdownButton), nameof(CM_SettingsEnumDropdownButton.CreateAndShowEnumPopup))]
    [PatchGroup(PatchGroup.Settings)]
    private static class PopupTitle
    {
        [HarmonyPostfix]
        private static void Postfix(CM_SettingsEnumDropdownButton __instance)
        {
            if (!OptionRows.ByControl.TryGetValue(__instance.Pointer, out var row) || row.Source is not SettingsChoice choice)
                return;

            // No header is set when the copy has no popup window.
            OptionRows.Run(row, r => r.Choice.m_popupWindow?.SetHeader(choice.Title.In(r.Group._mod.Texts)));
        }
    }
}
