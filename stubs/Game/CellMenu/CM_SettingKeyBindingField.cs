// Stand-in for the game's CM_SettingKeyBindingField, written from ForgeCore's callers.
using TMPro;
using UnityEngine;

namespace CellMenu;

/// <summary>A settings row's key field: the action it binds, its key text and its background colours.</summary>
public class CM_SettingKeyBindingField : CM_Item
{
    public CM_SettingKeyBindingField(nint pointer) : base(pointer)
    {
    }

    public CM_SettingKeyBindingField() : base(0)
    {
    }

    public iSettingsFieldData m_data;

    /// <summary>Whether the field binds the negative half of a two-way axis.</summary>
    public bool m_isNegCompOfTwoAxisValue;

    public TextMeshPro m_valueText;
    public SpriteRenderer m_background;
    public Color m_bgActive;
    public Color m_bgNotActive;
}
