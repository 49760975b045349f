// Stand-in for the game's CM_Item, written from ForgeCore's callers.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace CellMenu;


/// <summary>A button of the menus: its collider, its text and colours, its tooltip, and the press event its
/// OnBtnPress raises.</summary>
public class CM_Item : RectTransformComp
{
    public CM_Item(nint pointer) : base(pointer)
    {
    }

    public CM_Item() : base(0)
    {
    }

    public UnityEngine.BoxCollider2D m_collider;

    /// <summary>The item's id among the menu's cursor items.</summary>
    public int ID;

    /// <summary>The text the item shows; SetText writes it.</summary>
    public TextMeshPro m_text;

    /// <summary>The text's alpha while the item is not hovered.</summary>
    public float m_textAlphaOut = 1f;

    /// <summary>Whether the text is shown at full alpha while hovered.</summary>
    public bool m_alphaTextOnHover;

    /// <summary>The text's colours, out and over.</summary>
    public Il2CppStructArray<Color> m_textColorOrg;
    public Il2CppStructArray<Color> m_textColorOver;

    public TooltipInfo m_tooltipInfo;

    /// <summary>Where the item runs down its scroll window, from its top to its bottom.</summary>
    public Vector2 PosYStartEnd { get; set; }

    /// <summary>Raised by OnBtnPress.</summary>
    public UnityEvent m_onBtnPress;

    private static readonly int HoveringOffset = NativeFields.Offset<CM_Item>(nameof(m_isHovering));

    /// <summary>Whether the cursor is over the item; kept in the native object, where the code also reads it.</summary>
    public bool m_isHovering
    {
        get => NativeFields.ReadBool(this, HoveringOffset);
        set => NativeFields.WriteBool(this, HoveringOffset, value);
    }

    public void SetText(string text)
    {
        var shown = m_text ?? GetComponentInChildren<TextMeshPro>(true);
        if (shown != null)
            shown.text = text;
    }

    /// <summary>Gives the text its alpha: full while hovered, else m_textAlphaOut.</summary>
    public void CheckAndSetTextAlpha()
    {
        var shown = m_text ?? GetComponentInChildren<TextMeshPro>(true);
        if (shown != null)
            shown.alpha = m_isHovering && m_alphaTextOnHover ? 1f : m_textAlphaOut;
    }

    /// <summary>A press on the item: raises its press event.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnBtnPress() => m_onBtnPress?.Invoke();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnHoverIn()
    {
        m_isHovering = true;
        CheckAndSetTextAlpha();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnHoverOut()
    {
        m_isHovering = false;
        CheckAndSetTextAlpha();
    }
}
