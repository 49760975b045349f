// Stand-in for the game's HUD composite (UI_Apply), written from ForgeCore's callers.
using System.Runtime.CompilerServices;
using UnityEngine;

public class UI_Apply : MonoBehaviour
{
    public UI_Apply(nint pointer) : base(pointer)
    {
    }

    public Material m_UIBlitterMaterial_Instance;

    /// <summary>Composites the HUD onto the frame; nothing is drawn here.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
    }
}
