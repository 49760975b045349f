// Stand-in for the game's CM_SettingsToggleButton, written from ForgeCore's callers.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace CellMenu;

/// <summary>A settings row's on/off switch: a press flips its setting through its receiver.</summary>
public class CM_SettingsToggleButton : CM_Item
{
    public CM_SettingsToggleButton(nint pointer) : base(pointer)
    {
    }

    public CM_SettingsToggleButton() : base(0)
    {
    }

    public Transform m_root;
    public eCellSettingID m_settingId;
    public CM_PageSettings m_receiver;
    public bool m_value;

    /// <summary>The item the menu cursor treats as this switch's parent, where it has one.</summary>
    public bool m_hasParentCMItem;
    public iCellMenuCursorItem ParentCMItem { get; set; }

    /// <summary>Shows the value.</summary>
    public void OnValueUpdate() => SetText(m_value ? "On" : "Off");

    /// <summary>Shows the receiver's value for the setting.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetValue()
    {
        m_value = m_receiver != null && m_receiver.BoolValues.TryGetValue(m_settingId, out var on) && on;
        OnValueUpdate();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnBtnPress()
    {
        base.OnBtnPress();
        if (m_receiver != null) m_value = m_receiver.ToggleValue(m_settingId);
        OnValueUpdate();
    }
}
