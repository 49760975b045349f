// Stand-in for the game's CM_SettingScrollReceiver, written from ForgeCore's callers.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

namespace CellMenu;

/// <summary>A settings row's slider: a value 0..1 shown by its handle's place between two local x positions and as
/// a percentage.</summary>
public class CM_SettingScrollReceiver : CM_Item
{
    public CM_SettingScrollReceiver(nint pointer) : base(pointer)
    {
    }

    public CM_SettingScrollReceiver() : base(0)
    {
    }

    public eCellSettingID m_settingId;

    public CM_Item m_handle;

    /// <summary>The handle's local x at 0 and at 1.</summary>
    public Vector2 m_handleLocalXPosMinMax;

    /// <summary>The value as text.</summary>
    public TextMeshPro m_progress;

    public float m_value;

    /// <summary>Moves the value by delta, within 0..1, and shows it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoScrollDelta(float delta)
    {
        m_value = Mathf.Clamp01(m_value + delta);
        ResetValue();
    }

    /// <summary>Puts the handle where the value is and shows the value.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetValue()
    {
        if (m_handle != null)
        {
            var at = m_handle.transform.localPosition;
            at.x = Mathf.Lerp(m_handleLocalXPosMinMax.x, m_handleLocalXPosMinMax.y, m_value);
            m_handle.transform.localPosition = at;
        }
        UpdateText();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateText()
    {
        if (m_progress != null)
            m_progress.text = Mathf.RoundToInt(m_value * 100f) + "%";
    }
}
