// Stand-in for the game's CM_PageBase, written from ForgeCore's callers.
using UnityEngine;

namespace CellMenu;

/// <summary>A page of the main menu: its moving content holder, cursor, tooltip, screen size and click-anywhere
/// listeners.</summary>
public class CM_PageBase : UnityEngine.MonoBehaviour
{
    public CM_PageBase(nint pointer) : base(pointer)
    {
    }

    public CM_PageBase() : base(0)
    {
    }

    private static int _nextCellItemId;

    /// <summary>A fresh id for a cursor item, one past the last handed out.</summary>
    public static int NextCellItemID() => ++_nextCellItemId;

    public bool m_isActive;

    public CM_Cursor m_cursor;

    /// <summary>The holder the page's content moves in, and its offset in its parent.</summary>
    public RectTransform m_movingContentHolder;
    public Vector2 m_localHolderOffset;

    /// <summary>The screen's resolution in pixels.</summary>
    public Vector2 m_screenResVec2;

    /// <summary>The objects told of a click anywhere on the page.</summary>
    public Il2CppSystem.Collections.Generic.List<Il2CppSystem.Object> m_clickAnywhereListeners = new();

    private static readonly int TooltipOffset = NativeFields.Offset<CM_PageBase>(nameof(m_tooltip));

    /// <summary>The page's tooltip; kept in the native object, where the code also reads it.</summary>
    public CM_Tooltip m_tooltip
    {
        get => NativeFields.ReadObject<CM_Tooltip>(this, TooltipOffset);
        set => NativeFields.WriteObject(this, TooltipOffset, value);
    }
}
