using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace ForgeUI
{
    /// <summary>
    /// Retained drawing a widget draws with each frame: a text's string is handed over only when it differs, and a
    /// width is fetched only for a string and size not measured before. Text here re-rasterises, and every width is
    /// an extra text-layout pass, so a plain assignment or measurement per frame costs real frame rate. A new
    /// <see cref="HudCanvas"/> starts from nothing: every text walks its first call, so every box and size is written
    /// once and skipped after. Recycled widgets outlive their text, so the caches clear when the HUD rebuilds.
    /// </summary>
    public static class HudDraw
    {
        /// <summary>
        /// Keyed by the text's native pointer, so every managed wrapper of one object shares an
        /// entry. Entries live until Forget, whatever happens to the object.
        /// </summary>
        private static readonly Dictionary<nint, string> Shown = new();

        /// <summary>
        /// One width per text, for its last string and size only; a change to either makes it
        /// measure again.
        /// </summary>
        private static readonly Dictionary<nint, (string Text, float Size, float Width)> Measured = new();

        /// <summary>Forgets every text: the HUD rebuilt, so the heap under them is new.</summary>
        internal static void Forget()
        {
            Shown.Clear();
            Measured.Clear();
        }

        public static void SetActive(Component component, bool active)
        {
            // Only the object's own flag is compared, so under an inactive parent it stays set as
            // asked and is not rewritten.
            if (component.gameObject.activeSelf != active)
            {
                component.gameObject.SetActive(active);
            }
        }

        public static void SetText(TextMeshPro text, string value)
        {
            IntPtr pointer = text.Pointer;
            if (Shown.TryGetValue(pointer, out string existing) && ReferenceEquals(existing, value) || (existing is not null && string.Equals(existing, value, StringComparison.Ordinal)))
            {
                return;
            }

            // The string is recorded only after it was handed over, so a call that throws leaves
            // it unrecorded and it is tried again next frame.
            text.SetText(value, true);
            Shown[pointer] = value;
        }

        /// <summary>
        /// Places and sizes a sprite over a rectangle. <paramref name="width"/> is in layout units, <paramref name="aspect"/>
        /// scales its height so a square texture stays square; an unchanged transform or colour is not rewritten.
        /// </summary>
        public static void Box(SpriteRenderer sprite, float right, float centre, float width, float height, Color colour, float aspect = 1f)
        {
            SetActive(sprite, true);
            Transform transform = sprite.transform;
            // The local position is the sprite's centre, so the box hangs off its right edge:
            // right 100 with width 40 centres it at 80.
            Vector3 local = new(right - width / 2f, centre, 0f);
            if (transform.localPosition != local)
            {
                transform.localPosition = local;
            }

            // Only the height takes the aspect: width 10, height 10 and aspect 2 give a 10 by 20
            // scale.
            Vector3 scale = new(width, height * aspect, 1f);
            if (transform.localScale != scale)
            {
                transform.localScale = scale;
            }

            if (sprite.color != colour)
            {
                sprite.color = colour;
            }
        }

        /// <summary>
        /// A hollow rectangle: four one-unit lines along the inside edges of a box of <paramref name="width"/> and
        /// <paramref name="height"/>. <paramref name="lines"/> are top, bottom, then left and right; the top and
        /// bottom run the full width.
        /// </summary>
        public static void Frame(SpriteRenderer[] lines, float right, float centre, float width, float height, Color colour)
        {
            // The top line is set half a unit inside the edge so its one-unit thickness stays in
            // the box: centre 0 and height 20 put it at 9.5.
            Box(lines[0], right, centre + height / 2f - 0.5f, width, 1f, colour);
            Box(lines[1], right, centre - height / 2f + 0.5f, width, 1f, colour);
            // The left line's right edge is right - width + 1, so it covers the box's first
            // column.
            Box(lines[2], right - width + 1f, centre, 1f, height, colour);
            // The right line shares the box's right edge and covers its last column.
            Box(lines[3], right, centre, 1f, height, colour);
        }

        /// <summary>
        /// Writes one line of text. <paramref name="px"/> is its size on the grid <see cref="HudElement.Px"/> scales,
        /// and a line wider than <paramref name="maxWidth"/> is shrunk to fit it. Returns its width in layout units.
        /// </summary>
        public static float Line(HudElement hud, TextMeshPro text, string value, float px, float x, float centre, Color colour, bool centred, float maxWidth = 0f)
        {
            SetActive(text, true);
            SetText(text, value);
            float size = hud.Px(px);
            // The tolerance keeps float noise from Px from rewriting the size every frame.
            if (Math.Abs(text.fontSize - size) > 0.001f)
            {
                text.fontSize = size;
            }

            // Measured at the unshrunk size, which is also the cache key, so shrinking does not
            // spoil the cached width.
            float width = Measure(text, value, size);
            if (maxWidth > 0f && width > maxWidth)
            {
                // Shrinks by the overflow ratio, taking width as linear in size: 200 wide at size
                // 20 with a 150 limit gives size 15.
                size *= maxWidth / width;
                width = maxWidth;
                // Written straight away, with no tolerance check, because the size has only just
                // been set.
                text.fontSize = size;
            }

            if (text.alignment != TextAlignmentOptions.Left)
            {
                text.alignment = TextAlignmentOptions.Left;
            }

            // The rect's own pivot is applied before the local position, so the line is set against the rect's
            // left edge: set the pivot and start the line off the width it was measured at.
            if (text.rectTransform.pivot.x != 0f)
            {
                // Pivot x 0 puts the rect's left edge on the position, and y 0.5 keeps the line
                // vertically centred on it.
                text.rectTransform.pivot = new Vector2(0f, 0.5f);
            }

            // Centred, x is the line's middle; otherwise x is its right edge. For x 50 and width
            // 30, the line starts at 35 or at 20.
            Vector3 local = new(centred ? x - width / 2f : x - width, centre, 0f);
            if (text.transform.localPosition != local)
            {
                text.transform.localPosition = local;
            }

            if (text.color != colour)
            {
                text.color = colour;
            }

            return width;
        }

        /// <summary>Width of <paramref name="value"/> at <paramref name="size"/> and the text scale, in layout units, not yet shrunk to fit.</summary>
        public static float Measure(TextMeshPro text, string value, float size)
        {
            IntPtr pointer = text.Pointer;
            if (Measured.TryGetValue(pointer, out (string Text, float Size, float Width) cached) && cached.Text == value && cached.Size == size)
            {
                return cached.Width;
            }

            float result;
            // When the component already holds this string at this size, its real mesh is laid out
            // and read. Otherwise the string is sized without being applied.
            if (text.text == value && Math.Abs(text.fontSize - size) <= 0.001f)
            {
                text.ForceMeshUpdate(true, false);
                // The larger of the preferred width and the drawn bounds, scaled into layout units
                // by the transform's x scale.
                result = Math.Max(text.preferredWidth, text.textBounds.size.x) * text.transform.localScale.x;
            }
            else
            {
                // Preferred values come at the component's current size, so they are scaled to the
                // asked one: 80 at size 20 asked for size 30 gives 120. The 0.01 floor keeps a
                // zero size from dividing by zero.
                result = text.GetPreferredValues(value, float.PositiveInfinity, float.PositiveInfinity).x * text.transform.localScale.x * (size / Math.Max(text.fontSize, 0.01f));
            }

            // Cached under the requested size, even when the caller then shrinks the line.
            Measured[pointer] = (value, size, result);
            return result;
        }
    }
}
