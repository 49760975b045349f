// Stand-in for TextMesh Pro's TMP_Text, written from ForgeCore's callers: it holds its text and settings, and
// estimates its size plainly (each character half the font size wide, a line one font size high).
using UnityEngine;
using UnityEngine.UI;

namespace TMPro;

public class TMP_Text : MaskableGraphic
{
    private Material _fontMaterial;
    private Material _sharedMaterial;

    public TMP_Text(nint pointer) : base(pointer)
    {
    }

    public TMP_Text() : base(0)
    {
    }

    public string text { get; set; } = "";

    /// <summary>The text colour's alpha.</summary>
    public float alpha
    {
        get => color.a;
        set { var c = color; c.a = value; color = c; }
    }

    /// <summary>TMPro's default font asset (its settings' default, which a new label starts with): a blank asset here.</summary>
    private static readonly TMP_FontAsset DefaultFont = new()
    {
        name = "LiberationSans SDF",
        material = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = "LiberationSans SDF Material" },
    };

    /// <summary>The label's font asset; TMPro's default one until another is set.</summary>
    public TMP_FontAsset font { get; set; } = DefaultFont;

    /// <summary>The font's material unless one was set.</summary>
    public Material fontSharedMaterial
    {
        get => _sharedMaterial ?? font?.material;
        set => _sharedMaterial = value;
    }

    /// <summary>The label's own copy of its material, made on first use.</summary>
    public Material fontMaterial
    {
        get
        {
            if (_fontMaterial == null && fontSharedMaterial != null)
                _sharedMaterial = _fontMaterial = new Material(fontSharedMaterial);
            return _fontMaterial;
        }
        set => _sharedMaterial = _fontMaterial = value;
    }

    public float fontSize { get; set; } = 36f;

    public float fontSizeMin { get; set; } = 18f;

    public float fontSizeMax { get; set; } = 72f;

    public bool enableAutoSizing { get; set; }

    public FontStyles fontStyle { get; set; }

    public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;

    /// <summary>The horizontal part of the alignment.</summary>
    public HorizontalAlignmentOptions horizontalAlignment
    {
        get => (HorizontalAlignmentOptions)((int)alignment & 0xFF);
        set => alignment = (TextAlignmentOptions)(((int)alignment & ~0xFF) | (int)value);
    }

    public TextOverflowModes overflowMode { get; set; }

    public bool enableWordWrapping { get; set; } = true;

    public bool richText { get; set; } = true;

    public float characterSpacing { get; set; }

    public float lineSpacing { get; set; }

    public Vector4 margin { get; set; }

    public int maxVisibleCharacters { get; set; } = 99999;

    public bool overrideColorTags { get; set; }

    public bool enableVertexGradient { get; set; }

    public float preferredWidth => GetPreferredValues(text).x;

    /// <summary>The box of the text as it stands, around the origin.</summary>
    public Bounds textBounds
    {
        get
        {
            var size = GetPreferredValues(text, rectTransform.rect.width, float.PositiveInfinity);
            return new Bounds(Vector3.zero, new Vector3(size.x, size.y, 0f));
        }
    }

    public void SetText(string sourceText, bool syncTextInputBox) => text = sourceText;

    public void SetText(string sourceText) => text = sourceText;

    /// <summary>Nothing is meshed here.</summary>
    public void ForceMeshUpdate(bool ignoreActiveState, bool forceTextReparsing)
    {
    }

    /// <summary>The size the text would take with no limit on width or height.</summary>
    public Vector2 GetPreferredValues(string text) => GetPreferredValues(text, float.PositiveInfinity, float.PositiveInfinity);

    /// <summary>
    /// The plain estimate: each character half the font size wide plus the spacing, lines one font size high;
    /// with wrapping, a line longer than the width wraps.
    /// </summary>
    public Vector2 GetPreferredValues(string text, float width, float height)
    {
        var lines = (text ?? "").Split('\n');
        var advance = fontSize * 0.5f + characterSpacing * fontSize / 100f;
        float widest = 0f, count = 0f;
        foreach (var line in lines)
        {
            var natural = line.Length * advance;
            if (enableWordWrapping && width > 0f && natural > width && !float.IsInfinity(width))
            {
                widest = Math.Max(widest, width);
                count += (float)Math.Ceiling(natural / width);
            }
            else
            {
                widest = Math.Max(widest, natural);
                count += 1f;
            }
        }
        return new Vector2(widest, count * fontSize);
    }
}
