// Stand-in for the game's CM_ScrollWindowInfoBox, written from ForgeCore's callers.
using TMPro;
using UnityEngine;

namespace CellMenu;

/// <summary>The details box of a pop-up window: its icon, title, description and collider.</summary>
public class CM_ScrollWindowInfoBox : UnityEngine.MonoBehaviour
{
    public CM_ScrollWindowInfoBox(nint pointer) : base(pointer)
    {
    }

    public CM_ScrollWindowInfoBox() : base(0)
    {
    }

    public SpriteRenderer m_infoMainIcon;
    public TextMeshPro m_infoMainTitleText;
    public TextMeshPro m_infoDescriptionText;
    public BoxCollider2D m_collider;
}
