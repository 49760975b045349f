// Stand-in for the game's CM_PageSettings, written from ForgeCore's callers.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace CellMenu;

/// <summary>The settings page: its sub-pages' windows, built from their settings data, and the values its rows
/// set.</summary>
public class CM_PageSettings : CM_PageBase
{
    public CM_PageSettings(nint pointer) : base(pointer)
    {
    }

    public CM_PageSettings() : base(0)
    {
    }

    public Il2CppSystem.Collections.Generic.List<CM_ScrollWindow> m_allSettingsWindows = new();

    /// <summary>The page's background.</summary>
    public Transform m_resolutionHolder;

    /// <summary>Each sub-page's window, once built.</summary>
    public readonly Dictionary<eSettingsSubMenuId, CM_ScrollWindow> SubmenuWindows = new();

    /// <summary>The values the rows set, by setting.</summary>
    public readonly Dictionary<eCellSettingID, int> IntValues = new();
    public readonly Dictionary<eCellSettingID, bool> BoolValues = new();

    /// <summary>Builds a sub-page: a window with one row per settings data, each a copy of the data's row prefab.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public CM_ScrollWindow CreateSubmenu(eSettingsSubMenuId subMenuId,
        Il2CppSystem.Collections.Generic.List<iSettingsFieldData> settingsData) => Build(subMenuId, settingsData);

    /// <summary>Builds the key-mapping sub-page the same way: one key row per settings data.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public CM_ScrollWindow CreateKeyMappingSubMenu(eSettingsSubMenuId subMenuId,
        Il2CppSystem.Collections.Generic.List<iSettingsFieldData> settingsData) => Build(subMenuId, settingsData);

    private CM_ScrollWindow Build(eSettingsSubMenuId subMenuId, Il2CppSystem.Collections.Generic.List<iSettingsFieldData> settingsData)
    {
        var holder = new GameObject("CM_ScrollWindow " + subMenuId);
        holder.transform.SetParent(m_movingContentHolder != null ? m_movingContentHolder : transform, false);
        var window = holder.AddComponent<CM_ScrollWindow>();
        var container = new GameObject("Content");
        container.transform.SetParent(holder.transform, false);
        window.m_contentContainer = container;
        window.Setup();
        var content = new Il2CppSystem.Collections.Generic.List<iScrollWindowContent>();
        if (settingsData != null)
            foreach (var data in settingsData)
            {
                var row = UnityEngine.Object.Instantiate(data.RowPrefab, container.transform);
                var item = row.GetComponent<CM_SettingsItem>();
                item.m_titleText = data.Title;
                item.UpdateText();
                foreach (var slider in row.GetComponentsInChildren<CM_SettingScrollReceiver>(true)) slider.m_settingId = data.SettingID;
                foreach (var toggle in row.GetComponentsInChildren<CM_SettingsToggleButton>(true))
                {
                    toggle.m_settingId = data.SettingID;
                    toggle.m_receiver = this;
                }
                foreach (var choice in row.GetComponentsInChildren<CM_SettingsEnumDropdownButton>(true))
                {
                    choice.m_settingId = data.SettingID;
                    choice.m_receiver = this;
                    choice.m_basePage = this;
                }
                foreach (var key in row.GetComponentsInChildren<CM_SettingKeyBindingField>(true)) key.m_data = data;
                content.Add(new iScrollWindowContent(item.Pointer));
            }
        window.SetContentItems(content, 5f);
        m_allSettingsWindows.Add(window);
        SubmenuWindows[subMenuId] = window;
        return window;
    }

    /// <summary>Resets a sub-page: each of its rows shows its value afresh.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetPageSettings(eSettingsSubMenuId settingsMenuId)
    {
        if (!SubmenuWindows.TryGetValue(settingsMenuId, out var window) || window.WasCollected) return;
        foreach (var slider in window.GetComponentsInChildren<CM_SettingScrollReceiver>(true)) slider.ResetValue();
        foreach (var toggle in window.GetComponentsInChildren<CM_SettingsToggleButton>(true)) toggle.ResetValue();
        foreach (var choice in window.GetComponentsInChildren<CM_SettingsEnumDropdownButton>(true)) choice.UpdateValueWithSelected();
    }

    /// <summary>Sets a setting's value; gives back the value set.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int SetIntValue(eCellSettingID setting, int value)
    {
        IntValues[setting] = value;
        return value;
    }

    /// <summary>Flips an on/off setting; gives back its new value.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ToggleValue(eCellSettingID setting)
    {
        var on = !(BoolValues.TryGetValue(setting, out var was) && was);
        BoolValues[setting] = on;
        return on;
    }
}
