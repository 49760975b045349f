// Stand-in for the game's FPS_Render, written from ForgeCore's callers.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The first-person camera's render pass.</summary>
public class FPS_Render : MonoBehaviour
{
    public FPS_Render(nint pointer) : base(pointer) { }
    public FPS_Render() : base(0) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
    }
}
