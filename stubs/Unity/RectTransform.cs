// Stand-in for UnityEngine.RectTransform, written from ForgeCore's callers: it holds its layout values.
namespace UnityEngine;

public sealed class RectTransform : Transform
{
    public RectTransform(nint pointer) : base(pointer)
    {
    }

    public RectTransform() : this(0)
    {
    }

    public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);

    public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);

    public Vector2 anchoredPosition { get; set; }

    public Vector2 sizeDelta { get; set; } = new(100f, 100f);

    public Vector2 pivot { get; set; } = new(0.5f, 0.5f);

    internal override void CopyPose(Transform from)
    {
        base.CopyPose(from);
        if (from is not RectTransform rect)
            return;
        anchorMin = rect.anchorMin;
        anchorMax = rect.anchorMax;
        anchoredPosition = rect.anchoredPosition;
        sizeDelta = rect.sizeDelta;
        pivot = rect.pivot;
    }

    /// <summary>The rectangle in local space, around the pivot (the anchors taken as together).</summary>
    public Rect rect => new(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);
}
