// Stand-in for TextMesh Pro's TextMeshPro (the world-space label), written from ForgeCore's callers: it draws through
// the MeshRenderer of its object.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace TMPro;

public class TextMeshPro : TMP_Text
{
    public TextMeshPro(nint pointer) : base(pointer)
    {
    }

    public TextMeshPro() : base(0)
    {
    }

    /// <summary>The label's extra sub-meshes (for fallback fonts); slot 0 is never used.</summary>
    public Il2CppReferenceArray<TMP_SubMesh> m_subTextObjects = new(8);

    /// <summary>The object's MeshRenderer, added when it has none (TextMeshPro requires one).</summary>
    public Renderer renderer => GetComponent<MeshRenderer>() ?? gameObject.AddComponent<MeshRenderer>();

    public int sortingLayerID
    {
        get => renderer.sortingLayerID;
        set => renderer.sortingLayerID = value;
    }

    public int sortingOrder
    {
        get => renderer.sortingOrder;
        set => renderer.sortingOrder = value;
    }
}
