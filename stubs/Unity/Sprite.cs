// Stand-in for Unity's Sprite, written from ForgeCore's callers: a window of a texture with its pivot and scale.
namespace UnityEngine;

public class Sprite : Object
{
    public Sprite(nint pointer) : base(pointer)
    {
    }

    public Sprite() : base(0)
    {
    }

    public Texture2D texture { get; private set; }

    public Rect rect { get; private set; }

    public Rect textureRect => rect;

    /// <summary>The pivot in pixels from the rect's bottom-left corner.</summary>
    public Vector2 pivot { get; private set; }

    public float pixelsPerUnit { get; private set; }

    /// <summary>The sprite's box in its own units, around the pivot.</summary>
    public Bounds bounds => new(
        new Vector3((rect.width / 2f - pivot.x) / pixelsPerUnit, (rect.height / 2f - pivot.y) / pixelsPerUnit, 0f),
        new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f));

    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
        Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);

    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude,
        SpriteMeshType meshType) =>
        Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero);

    /// <summary>pivot is given as a share of the rect (0.5, 0.5 is the centre), as in Unity.</summary>
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude,
        SpriteMeshType meshType, Vector4 border) => new()
    {
        texture = texture,
        rect = rect,
        pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
        pixelsPerUnit = pixelsPerUnit,
    };
}
