using System;
using System.Collections.Generic;
using UnityEngine;

namespace ForgeUI;

/// <summary>
/// One row of a key guide: the keys that make an input, in order, so a screen builds the actual chord, held keys and
/// all, rather than a fused label that only spells the common case.
/// </summary>
public readonly record struct KeyGuideRow(string[] Keys, string Text);

/// <summary>A titled column of rows. Grouping is owned state, splitting display text to recover it is the mistake.</summary>
public sealed record KeyGuideGroup(string Title, KeyGuideRow[] Rows);

/// <summary>
/// Lays a key guide out once and draws it. Each group is a small column, a title over rule-aligned lines, and the
/// groups are packed into columns. The keys draw as framed caps, each one its own cap with a fixed gap between, so a
/// chord reads straight off.
///
/// No coordinate enters the context: <see cref="HudCanvas"/> draws in local centre-origin units and its host owns every
/// world matrix, canvas and render texture alike. <see cref="Width"/> and <see cref="Height"/> say how much room the
/// texture should give it.
/// </summary>
public sealed class HudKeyGuide
{
    private const float Px = 17f;
    private const float TitlePx = 17f;
    private const float CapPx = 16f;

    // Every vertical measure is a whole number of lines, held on a 26-unit body grid, so the guide's own lines, a
    // group's lines and the rows all land on one pitch.
    private const float Row = 40f;          // a key row, one line tall with its breath
    private const float Line = 26f;          // each further wrapped line of a row
    private const float Title = 46f;         // the title band above a group's rows
    private const float CapHeight = 32f;      // the cap chosen for a keyboard keycap
    private const float CapPad = 20f;         // padding around the key name
    private const float CapGap = 6f;          // breathing room between caps in a chord
    private const float GroupGap = 22f;
    private const float ColumnGap = 56f;
    private const float KeyGap = 20f;
    private const float TextMax = 520f;

    private IReadOnlyList<KeyGuideGroup> _groups = Array.Empty<KeyGuideGroup>();

    private readonly List<LaidGroup> _laid = new();
    private readonly List<(float Keys, float Text)> _columns = new();

    private bool _dirty = true;
    /// <summary>
    /// -1 can never match a real limit, so the first layout always runs.
    /// </summary>
    private float _laidWidth = -1f;
    private float _laidHeight = -1f;

    /// <summary>The laid out width, with <see cref="Height"/> it sizes the texture to hold the whole guide.</summary>
    public float Width { get; private set; }

    /// <summary>The laid out height above the bottom line.</summary>
    public float Height { get; private set; }

    /// <summary>The guide to lay out, re-laid the next layout.</summary>
    public void Set(IReadOnlyList<KeyGuideGroup> groups)
    {
        _groups = groups;
        _dirty = true;
    }

    /// <summary>
    /// Lays the guide out within <paramref name="maxWidth"/>, the columns within the width so none falls off the
    /// right, the groups packed into columns up to <paramref name="maxHeight"/> tall. Nothing is re-laid while the
    /// guide and the limits are unchanged.
    /// </summary>
    public void Layout(HudCanvas c, float maxWidth, float maxHeight)
    {
        // Limits are compared exactly, so any change in maxWidth or maxHeight re-lays the guide.
        if (!_dirty && maxWidth == _laidWidth && maxHeight == _laidHeight) return;
        _dirty = false;
        _laidWidth = maxWidth;
        _laidHeight = maxHeight;
        _laid.Clear();

        float keys = 0f;
        float text = 0f;

        // The keys lay out as caps, so their measure is the caps' width, one cap and its chord gap per key.
        foreach (var group in _groups)
        {
            var laid = new LaidGroup { Title = group.Title, Height = Title };
            foreach (var (chord, line) in group.Rows)
            {
                // Each row keeps its own wrapped lines for Draw to reuse.
                var lines = new List<string>();
                c.Wrap(line, Px, false, TextMax, lines);

                laid.Rows.Add(new KeyGuideRow(chord, line));
                laid.Lines.Add(lines);
                // A row of 3 wrapped lines adds 40 + 2 * 26 = 92.
                laid.Height += RowHeight(lines.Count);

                laid.Keys = Math.Max(laid.Keys, CapsWidth(c, chord));
                foreach (var l in lines) laid.Text = Math.Max(laid.Text, c.TextWidth(l, Px, false));
            }

            _laid.Add(laid);
            keys = Math.Max(keys, laid.Keys);
            text = Math.Max(text, laid.Text);
        }

        // This estimate uses the widest keys and text across all groups, while the drawn widths
        // are per column.
        float column = keys + KeyGap + text + ColumnGap;
        // ColumnGap is added to the width because the last column needs no trailing gap. With
        // maxWidth 1200 and a 400 column, (1200 + 56) / 400 gives 3. The Max guards keep the
        // divisor and the count at least 1.
        int maxColumns = Math.Max(1, (int)((maxWidth + ColumnGap) / Math.Max(1f, column)));

        // The groups are packed into columns by their heights.
        var heights = new float[_laid.Count];
        for (int i = 0; i < heights.Length; i++) heights[i] = _laid[i].Height;
        int[] assigned = KeyGuideLayout.Columns(heights, GroupGap, maxHeight, maxColumns, out float tallest);

        _columns.Clear();
        for (int i = 0; i < _laid.Count; i++)
        {
            _laid[i].Column = assigned[i];
            while (_columns.Count <= assigned[i]) _columns.Add((0f, 0f));
            var (k, t) = _columns[assigned[i]];
            _columns[assigned[i]] = (Math.Max(k, _laid[i].Keys), Math.Max(t, _laid[i].Text));
        }

        float width = 0f;
        foreach (var (k, t) in _columns) width += k + KeyGap + t;
        // Gaps are counted only between columns, none after the last.
        Width = width + Math.Max(0, _columns.Count - 1) * ColumnGap;
        Height = tallest;
    }

    /// <summary>
    /// Draws the guide laid out by <see cref="Layout"/>, the titles and rule in <paramref name="titleColour"/>, the
    /// lines in <paramref name="text"/>, and each key as a cap filled in <paramref name="capFill"/>, framed in
    /// <paramref name="capLine"/> and having its name set in <paramref name="capText"/>, with <paramref name="left"/>
    /// the left edge and <paramref name="top"/> the top in the canvas's centre-origin units.
    /// </summary>
    public void Draw(HudCanvas c, float left, float top, Color titleColour, Color text, Color capText, Color capFill, Color capLine)
    {
        float columnLeft = left;
        for (int ci = 0; ci < _columns.Count; ci++)
        {
            // Every column restarts at the top and draws only the groups packed into it.
            float y = top;
            var (colKeys, colText) = _columns[ci];
            foreach (var group in _laid)
            {
                if (group.Column != ci) continue;

                c.Text(group.Title, columnLeft, y - (Title / 2f) + 2f, TitlePx, titleColour, HudAlign.Left, true);
                // The rule spans the column's full width, 6 units above the title band's bottom,
                // at 45% of the title alpha.
                c.Rect(columnLeft + ((colKeys + KeyGap + colText) / 2f), y - Title + 6f, colKeys + KeyGap + colText, 1.5f,
                    titleColour * new Color(1f, 1f, 1f, 0.45f));
                y -= Title;

                for (int i = 0; i < group.Rows.Count; i++)
                {
                    var lines = group.Lines[i];
                    float rowH = RowHeight(lines.Count);
                    // The first line is centred in the Row band, and each wrapped line sits Line
                    // lower.
                    float center = y - (Row / 2f);

                    // The row's chord is drawn cap by cap from the column's left edge.
                    float keyX = columnLeft;
                    foreach (var key in group.Rows[i].Keys)
                        keyX += Cap(c, key, keyX, center, capText, capFill, capLine) + CapGap;

                    for (int l = 0; l < lines.Count; l++)
                        c.Text(lines[l], columnLeft + colKeys + KeyGap, center - (l * Line), Px, text, HudAlign.Left, false);
                    y -= rowH;
                }

                y -= GroupGap;
            }

            columnLeft += colKeys + KeyGap + colText + ColumnGap;
        }
    }

    /// <summary>
    /// Zero or one line gives one Row of 40, and each further line adds 26.
    /// </summary>
    private static float RowHeight(int lines) => Row + (Math.Max(0, lines - 1) * Line);

    /// <summary>
    /// A chord's width, every key being one cap and the <see cref="CapGap"/> breathing room between them: the caps
    /// carry the chord's structure rather than the plus characters that read as pads.
    /// </summary>
    private static float CapsWidth(HudCanvas c, string[] keys)
    {
        float w = 0f;
        foreach (var key in keys) w += c.TextWidth(key, CapPx, true) + CapPad + CapGap;
        // Each key adds its cap and a gap, and the trailing gap is then dropped. Caps of 40 and 50
        // give 46 + 56 - 6 = 96; an empty chord gives 0.
        return Math.Max(0f, w - CapGap);
    }

    /// <summary>
    /// Draws one key as a keycap filled in <paramref name="fill"/>, framed in <paramref name="line"/> and labelled
    /// in <paramref name="ink"/>. Returns its width.
    /// </summary>
    private static float Cap(HudCanvas c, string key, float left, float y, Color ink, Color fill, Color line)
    {
        float w = c.TextWidth(key, CapPx, true) + CapPad;
        c.Plate(left + (w / 2f), y, w, CapHeight, 8f, fill);
        c.Frame(left + (w / 2f), y, w, CapHeight, 8f, line);
        c.Text(key, left + (w / 2f), y, CapPx, ink, HudAlign.Centre, true);
        return w;
    }

    private sealed class LaidGroup
    {
        public string Title = "";
        public readonly List<KeyGuideRow> Rows = new();
        public readonly List<List<string>> Lines = new();   // each row's wrapped text
        public float Height, Keys, Text;
        public int Column;                  // the column the packing gave it
    }
}
