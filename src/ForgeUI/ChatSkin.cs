using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ForgeUI;

// The game's event log, brought onto the chat theme.
//
// Restore() puts the game back exactly: every original value is kept
// and put back before this goes off.
static class ChatSkin
{
    static PUI_GameEventLog? _log;
    static string? _caretWas;

    static ChatLook? _look;

    internal static bool On => _look != null;

    struct TextWas
    {
        internal TextMeshPro? Text;
        internal TMP_FontAsset? Font;
        internal Material? Material;
        internal float Size;
        internal FontStyles Style;
        internal Color Colour;
        internal bool Coloured;
        internal bool Fitted;

        internal Vector2 SizeDelta;
        internal Vector3 Position;
        internal TextOverflowModes Overflow;
        internal bool Wrapping;
    }

    struct LineWas
    {
        internal PUI_GameEventLog_Item Item;
        internal Color In;
        internal Color Out;
        internal Color Event;
        internal Color Alert;
        internal Color Positive;
    }

    /// <summary>
    /// These are keyed by native pointer, so wrappers of the same object share one entry.
    /// </summary>
    static readonly Dictionary<IntPtr, TextWas> Texts = new();
    static readonly Dictionary<IntPtr, LineWas> Lines = new();
    static readonly Dictionary<IntPtr, Color> Senders = new();
    static readonly Dictionary<IntPtr, Renderer> Off = new();

    // A fading text: the alpha the game gave it, and the alpha last
    // written here.
    struct AlphaWas
    {
        internal TextMeshPro Text;
        internal Renderer? Renderer;
        internal GameObject Object;
        internal float Game;
        internal float Wrote;
    }

    static readonly List<AlphaWas> Alphas = new();

    // The colour of the first <color=#rrggbb> tag in the text, or white.
    static Color Sender(string? text)
    {
        // A tag reads as "<color=#" (8 characters) and 6 hex digits, so at + 14 must fit. For
        // "<color=#ff8800>Ann" the colour comes from "ff8800". A tag that is cut short or
        // malformed gives white.
        var at = text == null ? -1 : text.IndexOf("<color=#", StringComparison.OrdinalIgnoreCase);
        if (at >= 0 && at + 8 + 6 <= text!.Length
            && ColorUtility.TryParseHtmlString("#" + text.Substring(at + 8, 6), out var colour))
            return colour;
        return Color.white;
    }

    // The sender colour recorded for this chat line, or white.
    internal static Color SenderOf(PUI_GameEventLog_Item item)
        => Senders.TryGetValue(item.Pointer, out var colour) ? colour : Color.white;

    // Turns a renderer off and remembers it for Restore.
    static void TurnOff(Renderer? renderer)
    {
        // An already-disabled renderer is not recorded, so Restore never enables one the game
        // turned off itself.
        if (renderer == null || renderer.WasCollected || !renderer.enabled) return;
        renderer.enabled = false;
        Off[renderer.Pointer] = renderer;
    }

    // The size this text was given, in points.
    static float Size(float px, float scale, float line)
        => ChatDockMath.TextSize(Hud.FontSize, px, scale, line);

    static void Skin(TextMeshPro? text, float size, Color? colour, bool bold, float? right)
    {
        if (text == null || text.WasCollected) return;

        var key = text.Pointer;
        // Originals are captured only the first time a text is seen, so a later call never records
        // values written here. Coloured follows the first call.
        if (!Texts.TryGetValue(key, out var was))
        {
            was = new TextWas
            {
                Text = text,
                Font = text.font,
                Material = text.fontSharedMaterial,
                Size = text.fontSize,
                Style = text.fontStyle,
                Colour = text.color,
                Coloured = colour.HasValue,
            };
            Texts[key] = was;
        }

        // The face. Picks up a changed face on its own.
        var set = Hud.Faces(_look?.Font ?? UIKitFont.Tech, false);
        var face = set != null ? (bold ? set.Bold : set.Regular) : Hud.GameFace;
        if (face != null && text.font != face)
        {
            text.font = face;
            text.fontSharedMaterial = set != null ? face.material : (Hud.GameMaterial ?? face.material);
        }

        // Weight comes from the chosen face, so any style flag is cleared.
        if (text.fontStyle != FontStyles.Normal) text.fontStyle = FontStyles.Normal;

        // A size of zero or less leaves the size unchanged.
        if (size > 0 && Math.Abs(text.fontSize - size) > 0.01f) text.fontSize = size;
        if (colour.HasValue)
        {
            var c = colour.GetValueOrDefault();
            var now = text.color;
            // Only rgb is compared, so the alpha set by fading survives. The theme alpha
            // multiplies in only when the colour changes, so it is not applied again on each call.
            if (now.r != c.r || now.g != c.g || now.b != c.b)
                text.color = new Color(c.r, c.g, c.b, now.a * c.a);
        }

        if (right.HasValue) Fit(text, key, ref was, right.GetValueOrDefault());
    }

    // Widens a left-aligned text so its right edge sits at 'right' on the
    // HUD, truncating instead of wrapping.
    static void Fit(TextMeshPro text, IntPtr key, ref TextWas was, float right)
    {
        // Only left-aligned texts are widened.
        if (text.horizontalAlignment != HorizontalAlignmentOptions.Left) return;
        var rt = text.rectTransform;
        var r = rt.rect;

        if (!ChatDock.ToHud(rt.TransformPoint(new Vector3(RectReads.XMin(r), 0f, 0f)), out var origin, out var row)
            || !ChatDock.ToHud(rt.TransformPoint(new Vector3(RectReads.XMin(r) + 100f, 0f, 0f)), out var next, out row))
            return;
        var span = next - origin;
        // A near-zero or reversed span would divide badly, so the text is left as it is.
        if (span < 0.01f) return;

        // span is HUD units per 100 local units. With origin 50, next 60 and right 350, the width
        // is 300 * 100 / 10 = 3000 local units.
        var width = Math.Max(0f, (right - origin) * 100f / span);
        if (Math.Abs(RectReads.Width(r) - width) < 0.5f
            && text.overflowMode == TextOverflowModes.Truncate && !text.enableWordWrapping) return;

        // The left edge stays - the text sits where it sat.
        if (!was.Fitted)
        {
            was.Fitted = true;
            was.SizeDelta = rt.sizeDelta;
            was.Position = rt.localPosition;
            was.Overflow = text.overflowMode;
            was.Wrapping = text.enableWordWrapping;
            Texts[key] = was;
        }
        var delta = width - RectReads.Width(r);
        rt.sizeDelta = rt.sizeDelta + new Vector2(delta, 0f);
        // sizeDelta grows about the pivot, so the text is moved by pivot.x of the growth to hold
        // the left edge still. With pivot 0.5, delta 200 and scale 1, each side grows by 100 and
        // the text shifts right 100.
        rt.localPosition = rt.localPosition + rt.localRotation
            * new Vector3(rt.pivot.x * delta * rt.localScale.x, 0f, 0f);
        if (text.overflowMode != TextOverflowModes.Truncate)
            text.overflowMode = TextOverflowModes.Truncate;
        if (text.enableWordWrapping)
            text.enableWordWrapping = false;
    }

    /// <summary>
    /// Brings the game's event log onto the look: each line recoloured once, set in the look's
    /// face and size (<paramref name="scale"/> chat units to a HUD unit, rows of
    /// <paramref name="line"/>) and widened to <paramref name="right"/> when docked; its sender's
    /// colour noted for the bars, and its alpha tracked for fading; the input line and caret too.
    /// </summary>
    internal static void Apply(PUI_GameEventLog log, ChatLook look, float scale, float line, float? right)
    {
        if (_log != null && _log.Pointer != log.Pointer) Restore();
        _log = log;
        _look = look;
        var items = log.m_logItems;
        if (items != null)
        {
            for (var i = 0; i < items.Count; i++)
            {
                var item = items[i];
                if (item == null || item.WasCollected) continue;
                Recolour(item, look);
                var text = item.m_text;
                if (text == null || text.WasCollected) continue;
                Skin(text, Size(look.TextPx, scale, line), null, false, right);
                Senders[item.Pointer] = Sender(text.text);
                Track(text);
            }
        }

        var input = log.m_inputText;
        if (input != null && !input.WasCollected)
            Skin(input, Size(look.InputPx, scale, line), look.Input, false, right);

        // The caret blinks in the look's caret colour; the game's own suffix is kept for Restore.
        _caretWas ??= log.m_blinkSuffix;
        var caret = "<color=#" + ColorUtility.ToHtmlStringRGBA(look.Caret) + ">_</color>";
        if (log.m_blinkSuffix != caret) log.m_blinkSuffix = caret;
    }

    // Remembers a fading text once, with its current alpha.
    static void Track(TextMeshPro text)
    {
        var key = text.Pointer;
        for (int i = 0; i < Alphas.Count; i++)
            if (Alphas[i].Text.Pointer == key) return;

        var game = text.color.a;
        Alphas.Add(new AlphaWas
        {
            Text = text,
            Renderer = text.renderer,
            Object = text.gameObject,
            Game = game,
            Wrote = game,
        });
    }

    // Scales each tracked text's own alpha by the factor, and returns the
    // highest alpha still showing on an enabled renderer of an active object.
    internal static float Fade(float factor)
    {
        float highest = 0f;
        // The loop runs backwards so that RemoveAt does not skip entries.
        for (int i = Alphas.Count - 1; i >= 0; i--)
        {
            var was = Alphas[i];
            var text = was.Text;
            if (text == null || text.WasCollected)
            {
                Alphas.RemoveAt(i);
                continue;
            }

            var now = text.color;
            // If the alpha differs from the last one written here, the game has set it since, so
            // it becomes the new base. The factor then always scales the game's value and never
            // compounds. For example, game 0.8 with factor 0.5 writes 0.4, and the next frame
            // still reads 0.4 and keeps 0.8 as the base.
            if (Math.Abs(now.a - was.Wrote) > 0.0001f) was.Game = now.a;    // rewritten since

            var alpha = was.Game * factor;
            if (Math.Abs(now.a - alpha) > 0.0001f)
                text.color = new Color(now.r, now.g, now.b, alpha);

            was.Wrote = alpha;
            Alphas[i] = was;

            // Only texts on an enabled renderer of an active object count toward the returned
            // alpha.
            if (alpha > highest && was.Renderer != null && !was.Renderer.WasCollected
                && was.Renderer.enabled && was.Object.activeInHierarchy) highest = alpha;
        }
        return highest;
    }

    // Gives a log item the theme's colours, once, keeping the originals
    // for Restore.
    static void Recolour(PUI_GameEventLog_Item item, ChatLook look)
    {
        var key = item.Pointer;
        // Each item is recoloured once, so its originals are never overwritten with theme colours.
        if (Lines.ContainsKey(key)) return;
        var was = new LineWas
        {
            Item = item,
            In = item.m_colorChatMsgIn,
            Out = item.m_colorChatMsgOut,
            Event = item.m_colorGameEvent,
            Alert = item.m_colorAlert,
            Positive = item.m_colorPositivePop,
        };
        Lines[key] = was;

        item.m_colorChatMsgIn = item.m_colorChatMsgOut = item.m_colorGameEvent = item.m_colorPositivePop = look.Text;
        item.m_colorAlert = look.Alert;

        // And the text itself.
        var tmp = item.m_text;
        if (tmp == null || tmp.WasCollected) return;
        var now = tmp.color;
        // was.Alert holds the game's own alert colour, taken before it was overwritten.
        var colour = Same(now, was.Alert) ? look.Alert : look.Text;
        tmp.color = new Color(colour.r, colour.g, colour.b, now.a);
    }

    static bool Same(Color a, Color b)
        => Math.Abs(a.r - b.r) < 0.01f && Math.Abs(a.g - b.g) < 0.01f && Math.Abs(a.b - b.b) < 0.01f;

    // Puts every original value back.
    internal static void Restore()
    {
        if (_look == null && Texts.Count == 0 && Off.Count == 0
            && Lines.Count == 0 && Alphas.Count == 0) return;

        // The alphas go first, back to the game's own.
        Fade(1f);
        Alphas.Clear();

        // Then the renderers that were turned off.
        foreach (var renderer in Off.Values)
            if (renderer != null && !renderer.WasCollected) renderer.enabled = true;
        Off.Clear();

        // Then the item colours, and their text to match.
        foreach (var was in Lines.Values)
        {
            var item = was.Item;
            if (item == null || item.WasCollected) continue;

            var tmp = item.m_text;
            if (tmp != null && !tmp.WasCollected)
            {
                var now = tmp.color;
                // The item still holds the theme's alert colour here. It is put back further down,
                // so this comparison must come first.
                var colour = Same(now, item.m_colorAlert) ? was.Alert : was.In;
                tmp.color = new Color(colour.r, colour.g, colour.b, now.a);
            }

            item.m_colorChatMsgIn = was.In;
            item.m_colorChatMsgOut = was.Out;
            item.m_colorGameEvent = was.Event;
            item.m_colorAlert = was.Alert;
            item.m_colorPositivePop = was.Positive;
        }
        Lines.Clear();
        Senders.Clear();

        foreach (var was in Texts.Values)
        {
            var text = was.Text;
            if (text == null || text.WasCollected) continue;
            text.font = was.Font;
            text.fontSharedMaterial = was.Material;
            text.fontSize = was.Size;
            text.fontStyle = was.Style;
            if (was.Fitted)
            {
                var rt = text.rectTransform;
                rt.sizeDelta = was.SizeDelta;
                rt.localPosition = was.Position;
                text.overflowMode = was.Overflow;
                text.enableWordWrapping = was.Wrapping;
            }
            if (was.Coloured)
            {
                text.color = new Color(was.Colour.r, was.Colour.g, was.Colour.b, text.color.a);
            }
        }
        Texts.Clear();

        // The caret is put back only if one was recorded.
        if (_log != null && !_log.WasCollected && _caretWas != null)
            _log.m_blinkSuffix = _caretWas;
        _caretWas = null;
        _log = null;
        _look = null;
    }
}
