/*
 * Puts centred text on a face transform over an optional coloured backdrop. The text is created on
 * the first ShowText and reused after that. Each ShowText fits the content within the width and
 * height, then resizes the backdrop to the measured text plus padding on every side.
 */
using UnityEngine;

namespace ForgeVisual;

public sealed class SignBoard
{
    private readonly Transform _face;
    private readonly float _width;
    private readonly float _height;
    private readonly float _padding;
    private WorldText _text;

    private SignBoard(Transform face, float width, float height, float padding, WorldBackdrop backdrop)
    {
        _face = face;
        _width = width;
        _height = height;
        _padding = padding;
        Backdrop = backdrop;
    }

    public static SignBoard TryCreate(Transform face, string backdropName, float width, float height,
        float padding, Color? backdrop)
    {
        WorldBackdrop created = null;
        if (backdrop.HasValue)
        {
            created = WorldBackdrop.TryCreate(face, backdropName, backdrop.Value);
            // Null only when a backdrop was asked for and could not be made; with no colour the
            // board has no backdrop.
            if (created == null) return null;
            // Until text is shown, the backdrop covers only the padding, e.g. padding 0.1 gives
            // 0.2 by 0.2.
            created.Place(new Vector2(padding * 2f, padding * 2f), default);
        }

        return new SignBoard(face, width, height, padding, created);
    }

    public WorldBackdrop Backdrop { get; }
    public WorldText Text => _text;

    public WorldText ShowText(string textName, WorldTextStyle style, string content, float? lineWidth = null)
    {
        if (_text == null)
        {
            // The style is applied only here, so the style passed in later calls is ignored.
            _text = WorldText.Create(_face, textName, style with
            {
                Alignment = TMPro.TextAlignmentOptions.Center,
                Pivot = new Vector2(0.5f, 0.5f),
            });
            // Sits 0.02 toward -z, while the backdrop's default depth is +0.01, so they are 0.03
            // apart.
            _text.SetLocalPosition(new Vector3(0f, 0f, -0.02f));
        }

        _text.SetShown(true);
        var width = lineWidth ?? _width;
        var size = _text.SetContent(content, width, _height);
        Backdrop?.Place(new Vector2(Mathf.Min(width, size.x) + _padding * 2f, size.y + _padding * 2f), default);
        return _text;
    }

    public void DestroyText()
    {
        _text?.Destroy();
        _text = null;
    }

    public void Destroy()
    {
        DestroyText();
        Backdrop?.Destroy();
    }
}
