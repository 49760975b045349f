using System;
using System.Collections.Generic;
using System.Reflection;
using CellMenu;
using HarmonyLib;
using UnityEngine;

namespace ForgeUI;

/// <summary>
/// Lets a mod add rows to one of the game's settings pages, and a block of its
/// own sliders. The rows, where they are laid, and their state are kept here.
/// </summary>
public static class SettingsPages
{
    /// <summary>Every group of rows that has been offered to the game.</summary>
    static readonly List<PageRows> Groups = new() { KeyBindSettings.Group };

    /// <summary>The pages the game has built, so a block added after is not lost.</summary>
    static readonly HashSet<(PageBuilder Builder, eSettingsSubMenuId Page)> Built = new();

    /// <summary>The copies made of the game's rows, that the game must not update.</summary>
    internal static readonly HashSet<nint> Copies = new();

    /// <summary>The key page being built, to lay its blocks after. Null when the
    /// page being built is not the key page.</summary>
    static eSettingsSubMenuId? _keyMapping;

    /// <summary>The submenu page being built, to lay its blocks after. Null when a
    /// page of another kind is being built.</summary>
    static (eSettingsSubMenuId Page, CM_PageSettings Settings, nint Rows)? _submenu;

    /// <summary>What was being built, taken when the page is laid out, to still be
    /// known when laying ends.</summary>
    static (PageBuilder Builder, eSettingsSubMenuId Page, CM_PageSettings Settings, nint Rows) _laying;

    #region Public entry points

    /// <summary>
    /// Adds a block of rows to one of the game's settings pages.
    ///
    /// Returns false and logs the reason when the block could not be added: when its
    /// id is taken, or when the game has already built the page the block belongs to.
    /// </summary>
    internal static bool AddRows(UIKitMod mod, string id, SettingsBlock block, IReadOnlyList<SettingsRow> rows, Action onReset)
    {
        // Only named values are accepted, since OptionRows.PageOf maps the block to a page.
        if (!Enum.IsDefined(typeof(SettingsBlock), block))
            throw new ArgumentOutOfRangeException(nameof(block));
        if (rows == null || rows.Count == 0)
            throw new ArgumentException("Give at least one row.", nameof(rows));
        foreach (var row in rows)
        {
            if (row == null) throw new ArgumentException("A row is null.", nameof(rows));
        }
        // Ids are compared only among option rows; a slider section may share an id with a block
        // of rows.
        foreach (var group in Groups)
        {
            if (group is OptionRows other && other.Id == id)
            {
                Plugin.Error("ui-settings-rows-name-taken", $"The settings rows {id} are already added; these are not.");
                return false;
            }
        }
        // A page that has already been built is not filled again, so a block for it would never
        // appear. It is refused here rather than kept.
        if (Built.Contains((PageBuilder.Submenu, OptionRows.PageOf(block))))
        {
            Plugin.Error("ui-settings-rows-were-added-after-game-built", $"The settings rows {id} were added after the game built its settings and are not listed there; add them in the package's Load.");
            return false;
        }

        PatchGroups.Ensure(PatchGroup.Settings);
        Groups.Add(new OptionRows(mod, id, block, rows, onReset));
        return true;
    }

    /// <summary>The value of the rows <paramref name="id"/> have now, in the text to
    /// put in the log.</summary>
    internal static string Readback(string id)
    {
        foreach (var group in Groups)
            if (group is OptionRows rows && rows.Id == id) return rows.Readback();
        return "no settings rows " + id;
    }

    /// <summary>
    /// Adds a block of sliders under a heading to the audio page. Returns false when the section id
    /// is already used, without logging, or, with a log, when that page has already been built.
    /// </summary>
    public static bool AddAudioSliders(string sectionId, string headingKey,
        IReadOnlyList<SettingsSlider> sliders, Action onPageReset = null)
    {
        if (string.IsNullOrWhiteSpace(sectionId)) throw new ArgumentException("Name the section.", nameof(sectionId));
        if (sliders == null || sliders.Count == 0) throw new ArgumentException("Give at least one slider.", nameof(sliders));
        foreach (var group in Groups)
            if (group is SliderRows other && other.Id == sectionId) return false;
        if (Built.Contains((PageBuilder.Submenu, eSettingsSubMenuId.Sound)))
        {
            Plugin.Error("ui-sliders-were-added-after-game-built", $"The sliders of {sectionId} were added after the game built its audio settings page and are not listed there; add them in the package's Load.");
            return false;
        }
        PatchGroups.Ensure(PatchGroup.Settings);
        // The sliders are copies of the game's DigitalGain row on the Sound page.
        Groups.Add(new SliderRows(sectionId, eSettingsSubMenuId.Sound, eCellSettingID.DigitalGain, headingKey, sliders, onPageReset));
        return true;
    }

    #endregion

    /// <summary>Lets every group refresh its rows.</summary>
    internal static void Update()
    {
        foreach (var group in Groups)
            group.Update();
    }

    #region Game hooks

    [PatchGroup(PatchGroup.Settings)]
    [HarmonyPatch(typeof(CM_PageSettings), nameof(CM_PageSettings.CreateKeyMappingSubMenu))]
    static class KeyPageBuild
    {
        /// <summary>
        /// Marks the key page as being built, so the next filling of a scroll window is taken as
        /// that page.
        /// </summary>
        [HarmonyPrefix] static void Prefix(eSettingsSubMenuId subMenuId) => _keyMapping = subMenuId;
        /// <summary>
        /// Cleared after building, so a window filled later is not taken as the key page.
        /// </summary>
        [HarmonyPostfix] static void Postfix() => _keyMapping = null;
    }

    [PatchGroup(PatchGroup.Settings)]
    [HarmonyPatch(typeof(CM_PageSettings), nameof(CM_PageSettings.CreateSubmenu))]
    static class SubmenuBuild
    {
        [HarmonyPrefix] static void Prefix(CM_PageSettings __instance, eSettingsSubMenuId subMenuId,
            Il2CppSystem.Collections.Generic.List<iSettingsFieldData> settingsData) =>
            _submenu = (subMenuId, __instance, settingsData == null ? IntPtr.Zero : settingsData.Pointer);
        [HarmonyPostfix] static void Postfix() => _submenu = null;
    }

    /// <summary>
    /// The point the game fills the scroll window of a settings page being built. The
    /// blocks of that page are added to its items before they are laid out, and are
    /// checked after.
    /// </summary>
    [PatchGroup(PatchGroup.Settings)]
    [HarmonyPatch(typeof(CM_ScrollWindow), nameof(CM_ScrollWindow.SetContentItems))]
    static class PageLayout
    {
        [HarmonyPrefix]
        static void Prefix(CM_ScrollWindow __instance, Il2CppSystem.Collections.Generic.List<iScrollWindowContent> contentItems, out bool __state)
        {
            // The postfix only acts when this prefix took the page.
            __state = false;
            if (contentItems == null) return;

            var key = _keyMapping;
            (PageBuilder Builder, eSettingsSubMenuId Page, CM_PageSettings Settings, nint Rows) page;
            // If both a key page and a submenu are being built, the key page is taken.
            if (key != null) page = (PageBuilder.KeyMapping, key.Value, null, IntPtr.Zero);
            else if (_submenu is { } sub) page = (PageBuilder.Submenu, sub.Page, sub.Settings, sub.Rows);
            else return;
            // Cleared here, so a second filling within the same build gets no blocks.
            _keyMapping = null;
            _submenu = null;
            __state = true;
            // Kept for the postfix, because the two fields above are now empty.
            _laying = page;
            // From now on, blocks added for this page are refused.
            Built.Add((page.Builder, page.Page));

            if (page.Builder is PageBuilder.Submenu && Groups.Count > 0)
                OptionRows.Seen(contentItems);

            foreach (var group in Groups)
                if (Lays(group, page))
                {
                    // Remade every time the page is filled, so a page filled again does
                    // not keep the first lot.
                    group.Items.Clear();
                    // A failing group is logged, and the other groups are still added.
                    try { group.Append(__instance, contentItems); }
                    catch (Exception error) { Plugin.Error("ui-adding-games-settings-page-failed", $"Adding {group.Owner} to the game's {group.Page} settings page failed: {error}"); }
                }
        }

        [HarmonyPostfix]
        static void Postfix(CM_ScrollWindow __instance, bool __state)
        {
            if (!__state) return;
            var laid = _laying;
            foreach (var group in Groups)
                if (Lays(group, laid) && group.Items.Count != 0)
                {
                    try { CheckLaidOut(group, __instance); }
                    catch (Exception error) { Plugin.Error("ui-checking-games-settings-page-failed", $"Checking {group.Owner} on the game's {group.Page} settings page failed: {error}"); }
                }
        }

        /// <summary>
        /// A group lays on a page only when the builder, the page and Takes all match.
        /// </summary>
        static bool Lays(PageRows group, (PageBuilder Builder, eSettingsSubMenuId Page, CM_PageSettings Settings, nint Rows) built) =>
            group.Builder == built.Builder && group.Page == built.Page && group.Takes(built.Settings, built.Rows);
    }

    /// <summary>
    /// A block's rows are copies of the game's rows; the game does not update their
    /// text, they are updated from their own values instead.
    /// </summary>
    [PatchGroup(PatchGroup.Settings)]
    [HarmonyPatch(typeof(CM_SettingsItem), nameof(CM_SettingsItem.UpdateText))]
    static class RowSkip
    {
        [HarmonyPrefix]
        static bool Prefix(CM_SettingsItem __instance) => !Copies.Contains(__instance.Pointer);
    }

    /// <summary>
    /// After the game resets a settings page, each group on that page is reset too.
    /// </summary>
    [PatchGroup(PatchGroup.Settings)]
    [HarmonyPatch(typeof(CM_PageSettings), nameof(CM_PageSettings.ResetPageSettings))]
    static class PageReset
    {
        [HarmonyPostfix]
        static void Postfix(eSettingsSubMenuId settingsMenuId)
        {
            // Groups are matched by page alone, whatever builder they use. One group failing does
            // not stop the others from resetting.
            foreach (var group in Groups)
                if (group.Page == settingsMenuId)
                    try { group.PageReset(); }
                    catch (Exception e) { Plugin.Error("ui-resetting-failed", $"Resetting {group.Owner} failed: {e}"); }
        }
    }


    #endregion

    /// <summary>
    /// Copies rows beside the template and appends them, in order, to the end of the content list.
    /// The callback makes the copies under the holder it is given.
    /// </summary>
    internal static void CopyRows(PageRows owner, CM_SettingsItem template, string holderName,
        Il2CppSystem.Collections.Generic.List<iScrollWindowContent> content, Func<Transform, IEnumerable<CM_SettingsItem>> copy)
    {
        var rowsParent = template.transform.parent;
        var holder = new GameObject(holderName);
        // The holder is inactive, so the copies are not active while they are being made.
        holder.SetActive(false);
        holder.transform.SetParent(rowsParent, false);
        try
        {
            // The copies are made under an inactive holder of their own, which is
            // removed after they are moved beside the game's rows.
            owner.Items.AddRange(copy(holder.transform));
            foreach (var copied in owner.Items)
            {
                copied.transform.SetParent(rowsParent, false);
                content.Add(new iScrollWindowContent(copied.Pointer));
            }
        }
        finally
        {
            // This runs even when copy throws. Copies not yet moved out are removed with the
            // holder.
            GameObject.Destroy(holder);
        }
    }

    /// <summary>
    /// Takes rows out of the window's items and destroys them. The window may be null; collected
    /// rows are skipped.
    /// </summary>
    internal static void Drop(CM_ScrollWindow window, List<CM_SettingsItem> rows)
    {
        var pointers = new HashSet<nint>();
        foreach (var row in rows)
            if (!row.WasCollected) pointers.Add(row.Pointer);
        if (pointers.Count == 0) return;

        if (window != null && !window.WasCollected && window.m_contentItems is { } items)
        {
            // The window's items are replaced by a list without the dropped rows.
            var kept = new Il2CppSystem.Collections.Generic.List<iScrollWindowContent>();
            for (var i = 0; i < items.Count; i++)
                if (items[i] != null && !pointers.Contains(items[i].Pointer)) kept.Add(items[i]);
            // The list is replaced only when a row was actually removed.
            if (kept.Count != items.Count) window.m_contentItems = kept;
        }
        foreach (var row in rows)
        {
            if (row.WasCollected) continue;
            // Kept in step with the destroyed rows, so Copies holds only live copies.
            Copies.Remove(row.Pointer);
            UnityEngine.Object.Destroy(row.gameObject);
        }
    }

    /// <summary>
    /// Counts the copies found among the window's items, and the copies not parented to its content
    /// container. With 3 rows, 2 found and 1 moved away, it logs "laid out 2 of 3 rows (1 outside
    /// its content)".
    /// </summary>
    static void CheckLaidOut(PageRows group, CM_ScrollWindow window)
    {
        var items = window.m_contentItems;
        var container = window.m_contentContainer == null ? null : window.m_contentContainer.transform;
        var laid = 0;
        if (items != null)
            for (var i = 0; i < items.Count; i++)
            {
                var item = items[i]?.TryCast<Component>();
                // The first test catches a failed cast. The second uses Unity's == to catch a
                // destroyed object.
                if (item is null || item == null)
                {
                    Plugin.Error("ui-games-settings-page-holds-empty", $"The game's {group.Page} settings page holds an empty or destroyed row at {i} after laying out {group.Owner}.");
                    continue;
                }
                foreach (var row in group.Items)
                    if (!row.WasCollected && row.Pointer == item.Pointer) { laid++; break; }
            }

        var removed = 0;
        foreach (var row in group.Items)
            if (row.WasCollected || container == null || row.transform.parent != container) removed++;

        if (laid != group.Items.Count || removed > 0)
            Plugin.Error("ui-games-settings-page-laid-out-rows", $"The game's {group.Page} settings page laid out {laid} of {group.Items.Count} rows of {group.Owner} ({removed} outside its content).");
    }
}
