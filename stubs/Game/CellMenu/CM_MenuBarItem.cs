// Stand-in for the game's CM_MenuBarItem, written from ForgeCore's callers.
namespace CellMenu;

/// <summary>A button of the menu bar.</summary>
public class CM_MenuBarItem : CM_Item
{
    public CM_MenuBarItem(nint pointer) : base(pointer)
    {
    }

    public CM_MenuBarItem() : base(0)
    {
    }

    /// <summary>Readies the item under the bar's root, leading to a page.</summary>
    public void Setup(UnityEngine.Transform root, eCM_MenuPage targetPage) => Setup();

    /// <summary>Sizes the item to its text's preferred width plus padding, at most maxWidth, keeping its
    /// height.</summary>
    public void CorrectSizeToText(float padding, float maxWidth)
    {
        var label = m_text ?? GetComponentInChildren<TMPro.TextMeshPro>(true);
        var width = label == null ? 0f : label.preferredWidth;
        SetSize(new UnityEngine.Vector2(UnityEngine.Mathf.Min(width + padding, maxWidth), GetSize().y));
    }
}
