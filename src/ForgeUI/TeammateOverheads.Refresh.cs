using System.Text;
using TMPro;
using UnityEngine;

namespace ForgeUI;

/// <summary>The half of <see cref="TeammateOverheads"/> that writes a marker's line.</summary>
internal static partial class TeammateOverheads
{
    /// <summary>How many steps an overhead charge bar is drawn in.</summary>
    private const int BarSteps = 8;

    /// <summary>
    /// Writes the overhead line of a teammate's marker: the text and charge bars of every enabled
    /// overhead source for that player, in registration order, each in its tag's colour (or its
    /// source's). With nothing to show the line is taken down; a marker whose text was replaced
    /// gets a new line on the new text.
    /// </summary>
    internal static void Refresh(PlaceNavMarkerOnGO placer)
    {
        nint key = placer.Pointer;
        Lines.TryGetValue(key, out var line);
        var player = placer.m_player != null && !placer.m_player.WasCollected ? placer.m_player.Owner : null;
        var marker = placer.m_marker;
        var source = marker != null && !marker.WasCollected ? marker.m_title : null;
        if (player == null || source == null || source.WasCollected)
        {
            Drop(key, line);
            return;
        }

        Join.Clear();
        var tags = TeammateTags.All;
        for (var i = 0; i < tags.Count; i++)
        {
            var tagSource = tags[i];
            if (tagSource.Place != TeammateTagPlace.Overhead || !tagSource.Read(player, out var tag)) continue;
            var colour = tag.Colour ?? tagSource.Colour;
            var written = false;
            if (!string.IsNullOrEmpty(tag.Text))
            {
                Open(colour).Append(tag.Text);
                written = true;
            }
            if (tag.Bar is float fill)
            {
                if (!written) Open(colour);
                else Join.Append(' ');
                Bar(fill);
                written = true;
            }
            if (written) Join.Append("</color>");
        }

        if (Join.Length == 0)
        {
            Drop(key, line);
            return;
        }

        var shown = Join.ToString();
        if (line == null || line.Text == null || line.Text.WasCollected || line.Anchor != source.Pointer)
        {
            if (line != null) Release(line);
            line ??= new Line();
            line.Text = Create(source);
            line.Anchor = source.Pointer;
            line.Shown = "";
            Lines[key] = line;
        }

        var text = line.Text;
        if (line.Shown != shown)
        {
            text.SetText(shown, true);
            line.Shown = shown;
        }
        // The line follows the game's colour and stands one line above the game's text.
        if (line.Colour != source.color)
        {
            line.Colour = source.color;
            text.color = source.color;
        }
        text.fontSize = source.fontSize;
        text.transform.localPosition = new Vector3(0f, source.fontSize * 1.2f, 0f);
    }

    private static StringBuilder Open(Color colour)
    {
        if (Join.Length > 0) Join.Append("  ");
        return Join.Append("<color=#").Append(ColorUtility.ToHtmlStringRGBA(colour)).Append('>');
    }

    /// <summary>A charge bar as blocks: filled steps solid, the rest hollow.</summary>
    private static void Bar(float fill)
    {
        var lit = (int)System.MathF.Round(Ease.Clamp01(fill) * BarSteps);
        for (var i = 0; i < BarSteps; i++) Join.Append(i < lit ? '▮' : '▯');
    }
}
