// Stand-in for the game's CM_SettingsEnumDropdownButton, written from ForgeCore's callers.
using System.Runtime.CompilerServices;
using TMPro;

namespace CellMenu;

/// <summary>A settings row's choice of a list: it shows its setting's value by name, and a press opens the list in
/// its pop-up window.</summary>
public class CM_SettingsEnumDropdownButton : CM_Item
{
    public CM_SettingsEnumDropdownButton(nint pointer) : base(pointer)
    {
    }

    public CM_SettingsEnumDropdownButton() : base(0)
    {
    }

    public CM_PageSettings m_basePage;
    public CM_ScrollWindow m_popupWindow;
    public CM_PageSettings m_receiver;
    public eCellSettingID m_settingId;

    /// <summary>The options' names by value, and the call that fills them in before the list opens.</summary>
    public Il2CppSystem.Collections.Generic.Dictionary<int, string> m_valuesAndName = new();
    public Il2CppSystem.Action m_getLocalizations;

    /// <summary>The shown value's name.</summary>
    public TextMeshPro m_currentValue;

    public bool m_hasParentCMItem;
    public iCellMenuCursorItem ParentCMItem { get; set; }

    public bool m_isEnabled = true;

    public void SetEnabled(bool enabled) => m_isEnabled = enabled;

    /// <summary>Shows the receiver's value for the setting by its name.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateValueWithSelected()
    {
        if (m_receiver == null || m_currentValue == null || !m_receiver.IntValues.TryGetValue(m_settingId, out var value))
            return;
        m_currentValue.text = m_valuesAndName.TryGetValue(value, out var name) ? name : value.ToString();
    }

    /// <summary>Fills in the options' names and shows the pop-up window.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateAndShowEnumPopup()
    {
        m_getLocalizations?.Invoke();
        if (m_popupWindow != null) m_popupWindow.SetVisible(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnBtnPress()
    {
        base.OnBtnPress();
        if (m_isEnabled) CreateAndShowEnumPopup();
    }
}
