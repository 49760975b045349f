// Stand-in for Unity's UI.Image, written from ForgeCore's callers.
namespace UnityEngine.UI;

public class Image : MaskableGraphic
{
    public Image(nint pointer) : base(pointer)
    {
    }

    public Image() : base(0)
    {
    }

    public Sprite sprite { get; set; }

    public Type type { get; set; }

    public enum Type
    {
        Simple = 0,
        Sliced = 1,
        Tiled = 2,
        Filled = 3,
    }
}
