// Stand-in for the game's RectTransformComp, written from ForgeCore's callers.
using UnityEngine;

/// <summary>A rectangle the menu lays out: its size, its place, whether it shows and whether it draws on the pop-up
/// layer.</summary>
public class RectTransformComp : UnityEngine.MonoBehaviour
{
    public RectTransformComp(nint pointer) : base(pointer)
    {
    }

    public RectTransformComp() : base(0)
    {
    }

    /// <summary>The rectangle's size, as SetSize last gave it.</summary>
    public Vector2 m_size;

    /// <summary>Whether Setup has run.</summary>
    public bool m_isSetup;

    public virtual void Setup() => m_isSetup = true;

    public void SetSize(Vector2 size) => m_size = size;

    public Vector2 GetSize() => m_size;

    /// <summary>Places the rectangle at a local position, keeping its depth.</summary>
    public void SetPosition(Vector2 position) =>
        transform.localPosition = new Vector3(position.x, position.y, transform.localPosition.z);

    public void SetVisible(bool visible) => gameObject.SetActive(visible);

    public void ForcePopupLayer(bool force, GameObject exclude)
    {
    }
}
