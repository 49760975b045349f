// Stand-in for TextMesh Pro's TMP_SubMesh, written from ForgeCore's callers: a label's extra mesh, drawn by the
// MeshRenderer of its object.
using UnityEngine;

namespace TMPro;

public class TMP_SubMesh : MonoBehaviour
{
    public TMP_SubMesh(nint pointer) : base(pointer)
    {
    }

    public TMP_SubMesh() : base(0)
    {
    }

    /// <summary>The label it belongs to.</summary>
    public TMP_Text textComponent { get; set; }

    public Material sharedMaterial { get; set; }

    public Renderer renderer => GetComponent<MeshRenderer>() ?? gameObject.AddComponent<MeshRenderer>();
}
