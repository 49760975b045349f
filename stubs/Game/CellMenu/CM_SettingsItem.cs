// Stand-in for the game's CM_SettingsItem, written from ForgeCore's callers.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

namespace CellMenu;

/// <summary>A row of a settings page: its title, its input part, its background and its tooltip.</summary>
public class CM_SettingsItem : CM_Item
{
    public CM_SettingsItem(nint pointer) : base(pointer)
    {
    }

    public CM_SettingsItem() : base(0)
    {
    }

    public TextMeshPro m_title;

    /// <summary>The title's text, which UpdateText writes into m_title.</summary>
    public string m_titleText;

    /// <summary>The holder of the row's input part (slider, switch, list or key field).</summary>
    public Transform m_inputAlign;

    public SpriteRenderer m_background;

    public TooltipInfo TooltipInfo
    {
        get => m_tooltipInfo;
        set => m_tooltipInfo = value;
    }

    /// <summary>Called with the row when the cursor comes over it.</summary>
    public Il2CppSystem.Action<iScrollWindowContent> OnHoverUpdateFromContent;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateText()
    {
        if (m_title != null && m_titleText != null)
            m_title.text = m_titleText;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnHoverIn()
    {
        base.OnHoverIn();
        OnHoverUpdateFromContent?.Invoke(new iScrollWindowContent(Pointer));
    }
}
