// Stand-in for Unity's UI.Graphic, written from ForgeCore's callers: it holds its colour and material.
namespace UnityEngine.UI;

public class Graphic : MonoBehaviour
{
    public Graphic(nint pointer) : base(pointer)
    {
    }

    public Graphic() : base(0)
    {
    }

    public virtual Color color { get; set; } = Color.white;

    public virtual Material material { get; set; }

    public bool raycastTarget { get; set; } = true;

    /// <summary>The object's RectTransform (added when the object has none, as Unity requires one for UI).</summary>
    public RectTransform rectTransform => GetComponent<RectTransform>() ?? gameObject.AddComponent<RectTransform>();
}
