using System;
using System.Collections.Generic;
using CellMenu;
using HarmonyLib;
using UnityEngine;

namespace ForgeUI;

/// <summary>
/// A block of a consumer's own sliders under a heading, on one of the game's settings
/// pages. Each slider is a copy of one of the game's slider rows on that page, bound
/// to the value the consumer has.
/// </summary>
internal sealed class SliderRows : PageRows
{
    /// <summary>
    /// Slider is null for the heading row.
    /// </summary>
    sealed class Row { internal SliderRows Group; internal CM_SettingsItem Item; internal CM_SettingScrollReceiver Slider; internal SettingsSlider Source; }

    /// <summary>The rows, by the pointer of their slider.</summary>
    static readonly Dictionary<nint, Row> BySlider = new();

    readonly eSettingsSubMenuId _page;
    readonly eCellSettingID _template;
    readonly string _headingKey;
    readonly IReadOnlyList<SettingsSlider> _sliders;
    readonly Action _onPageReset;
    CM_ScrollWindow _window;
    const float RefreshInterval = 0.5f;
    float _nextRefresh;
    readonly List<Row> _rows = new();
    /// <summary>
    /// -1 so the titles are set on the first refresh if Append has not set them.
    /// </summary>
    int _titlesVersion = -1;
    // When a slider was last moved; the rows are not refreshed from the consumer's
    // values until a little after that.
    float _draggedAt = -10f;

    internal SliderRows(string id, eSettingsSubMenuId page, eCellSettingID template, string headingKey,
        IReadOnlyList<SettingsSlider> sliders, Action onPageReset)
    { Id = id; _page = page; _template = template; _headingKey = headingKey; _sliders = sliders; _onPageReset = onPageReset; }

    internal string Id { get; }
    internal override PageBuilder Builder => PageBuilder.Submenu;
    internal override eSettingsSubMenuId Page => _page;
    internal override string Owner => "the sliders of " + Id;

    internal override void Update()
    {
        // There is no window until Append has found a template row.
        if (_window == null || _window.WasCollected || _rows.Count == 0) return;
        var now = ForgeCore.Frame.UnscaledTime;
        if (now < _nextRefresh) return;
        // The next refresh is set before the visibility check, so a hidden page is looked at only
        // once per interval.
        _nextRefresh = now + RefreshInterval;
        if (!_window.gameObject.activeInHierarchy) return;

        try
        {
            if (_titlesVersion != UITexts.Version) Titles();
            // While a slider was moved within the last interval, the rows are not set from Get, so
            // the handle being moved is not pulled back.
            if (now - _draggedAt > RefreshInterval) foreach (var row in _rows) Show(row);
        }
        catch (Exception e) { Plugin.Error("ui-slider-rows-failed-update", $"The slider rows of {Id} failed to update: {e}"); }
    }

    internal override void Append(CM_ScrollWindow window, Il2CppSystem.Collections.Generic.List<iScrollWindowContent> content)
    {
        // The previous copies go first, so a page filled again does not hold two sets.
        Release();

        CM_SettingsItem template = null;
        for (var i = 0; i < content.Count; i++)
        {
            var item = content[i]?.TryCast<CM_SettingsItem>();
            var receiver = item == null ? null : item.GetComponentInChildren<CM_SettingScrollReceiver>(true);
            // A handle is needed, since Show and Scroll move it.
            if (item == null || receiver == null || receiver.m_settingId != _template || receiver.m_handle == null) continue;
            template = item;
            break;
        }
        if (template == null)
        {
            Plugin.Error("ui-games-settings-page-has-no-slider", $"The game's {_page} settings page has no {_template} slider row to add {Owner} to.");
            // Nothing is added and _window stays null, so Update does nothing.
            return;
        }

        _window = window;
        SettingsPages.CopyRows(this, template, "ForgeUI.SliderRows." + Id, content, holder =>
        {
            // The heading row comes first, then one row per slider in the given order.
            _rows.Add(Copy(template, holder, null));
            foreach (var slider in _sliders) _rows.Add(Copy(template, holder, slider));
            return _rows.ConvertAll(row => row.Item);
        });

        Titles();
        foreach (var row in _rows) Show(row);
    }

    internal override void PageReset()
    {
        _onPageReset?.Invoke();
        foreach (var row in _rows) Show(row);
    }

    /// <summary>Copies the game's slider into the page: one row for the heading, then one
    /// for each of the consumer's sliders.</summary>
    Row Copy(CM_SettingsItem template, Transform holder, SettingsSlider source)
    {
        var copy = UnityEngine.Object.Instantiate(template.gameObject, holder);
        copy.name = "ForgeUI.Slider." + Id + "." + (source?.Id ?? "heading");
        NativeUi.StripLocalization(copy);
        var item = copy.GetComponent<CM_SettingsItem>();
        var slider = copy.GetComponentInChildren<CM_SettingScrollReceiver>(true);
        var row = new Row { Group = this, Item = item, Slider = source == null ? null : slider, Source = source };
        SettingsPages.Copies.Add(item.Pointer);
        // The heading's receiver is registered too, so the game's scrolling, text update and reset
        // are skipped for it as well.
        if (slider != null) BySlider[slider.Pointer] = row;

        // Each copied handle gets an item id of its own.
        if (slider != null && slider.m_handle != null) slider.m_handle.ID = CM_PageBase.NextCellItemID();

        // The heading row has no value, so its value part is hidden.
        if (source == null)
        {
            // The whole input part is hidden when there is one; otherwise only the slider is.
            if (item.m_inputAlign != null) item.m_inputAlign.gameObject.SetActive(false);
            else if (slider != null) slider.gameObject.SetActive(false);
        }
        return row;
    }

    /// <summary>Removes the copied rows from their window and from the copies set.</summary>
    void Release()
    {
        // Every entry of this group goes, the heading's receiver included.
        foreach (var key in new List<nint>(BySlider.Keys))
            if (BySlider[key].Group == this) BySlider.Remove(key);
        SettingsPages.Drop(_window, _rows.ConvertAll(row => row.Item));
        _rows.Clear();
        _window = null;
    }

    static void Show(Row row)
    {
        var receiver = row.Slider;
        // The heading row and destroyed sliders have nothing to show.
        if (receiver == null || receiver.WasCollected || row.Source == null) return;
        var value = row.Source.Get();
        var range = receiver.m_handleLocalXPosMinMax;
        // The handle is moved to where the consumer's value is, when it is not there.
        if (receiver.m_handle != null && !receiver.m_handle.WasCollected)
        {
            var tr = receiver.m_handle.transform;
            var local = tr.localPosition;
            var expected = SliderMath.PositionOf(value, range.x, range.y);
            // The position is written only when it is off, so an unchanged handle is not set again
            // on every refresh.
            if (Math.Abs(local.x - expected) > 0.0001f) { local.x = expected; tr.localPosition = local; }
        }
        if (receiver.m_progress != null) NativeUi.SetText(receiver.m_progress, SliderMath.Text(value));
    }

    void Titles()
    {
        _titlesVersion = UITexts.Version;
        var texts = UIKit.Kit.Texts;
        foreach (var row in _rows)
            if (row.Item != null && !row.Item.WasCollected && row.Item.m_title != null)
                NativeUi.SetText(row.Item.m_title, texts.Text(row.Source == null ? _headingKey : row.Source.TextKey));
    }

    /// <summary>Invoked instead of the game's scrolling for its rows: the value is the
    /// consumer's, sent through its set.</summary>
    void Scroll(Row row, float delta)
    {
        var receiver = row.Slider;
        if (row.Source == null || receiver.m_handle == null) return;
        var range = receiver.m_handleLocalXPosMinMax;
        var tr = receiver.m_handle.transform;
        var local = tr.localPosition;
        local.x = SliderMath.Step(local.x, delta, range.x, range.y);
        tr.localPosition = local;
        // The value is read back from where the handle ended up, not from the delta.
        var value = SliderMath.ValueAt(local.x, range.x, range.y);
        row.Source.Set(value);
        if (receiver.m_progress != null) NativeUi.SetText(receiver.m_progress, SliderMath.Text(value));
        // Holds off the refresh from Get for one interval.
        _draggedAt = ForgeCore.Frame.UnscaledTime;
    }

    #region Patches

    [PatchGroup(PatchGroup.Settings)]
    [HarmonyPatch(typeof(CM_SettingScrollReceiver), nameof(CM_SettingScrollReceiver.DoScrollDelta))]
    static class SliderScroll
    {
        [HarmonyPrefix]
        static bool Prefix(CM_SettingScrollReceiver __instance, float delta)
        {
            // Sliders that are not copies are left to the game.
            if (!BySlider.TryGetValue(__instance.Pointer, out var row)) return true;
            try { row.Group.Scroll(row, delta); }
            catch (Exception e) { Plugin.Error("ui-slider-failed", $"A slider of {row.Group.Id} failed: {e}"); }
            // The game's scrolling is skipped even when Scroll threw.
            return false;
        }
    }

    /// <summary>The game's own text update and value reset are skipped for the copied
    /// sliders; they are shown from each one's own value instead.</summary>
    [PatchGroup(PatchGroup.Settings)]
    [HarmonyPatch]
    static class SliderSkip
    {
        /// <summary>
        /// Both methods get the same prefix.
        /// </summary>
        static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(CM_SettingScrollReceiver), nameof(CM_SettingScrollReceiver.UpdateText));
            yield return AccessTools.Method(typeof(CM_SettingScrollReceiver), nameof(CM_SettingScrollReceiver.ResetValue));
        }

        [HarmonyPrefix]
        static bool Prefix(CM_SettingScrollReceiver __instance) => !BySlider.ContainsKey(__instance.Pointer);
    }

    #endregion
}
