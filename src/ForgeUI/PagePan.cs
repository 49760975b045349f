using CellMenu;
using UnityEngine;

namespace ForgeUI;

/// How far a page's entry move has shifted its content holder, for the pieces placed inside it.
internal static class PagePan
{
    /// The page's holder offset in the piece's parent's own units; zero for a piece that is not under the holder.
    internal static Vector3 Offset(CM_PageBase page, Transform piece)
    {
        RectTransform holder = page?.m_movingContentHolder;
        Transform parent = piece.parent;
        // A piece outside the holder, or one missing any of these transforms, is not moved.
        if (page == null || holder == null || parent == null || holder.parent == null || !piece.IsChildOf(holder))
        {
            return Vector3.zero;
        }

        Vector2 local = page.m_localHolderOffset;
        // The offset is in the holder's parent's units. Going through world space converts it to
        // the piece's parent's units, including scale, and depth is dropped.
        Vector3 world = holder.parent.TransformVector(new Vector3(local.x, local.y, 0f));
        Vector3 converted = parent.InverseTransformVector(world);
        return new Vector3(converted.x, converted.y, 0f);
    }
}
