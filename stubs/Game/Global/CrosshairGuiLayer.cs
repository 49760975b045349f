// Stand-in for the game's CrosshairGuiLayer (the reticle's layer), written from ForgeCore's callers.
using UnityEngine;

/// <summary>The reticle layer: its images stand under it.</summary>
public class CrosshairGuiLayer : MonoBehaviour
{
    public CrosshairGuiLayer(nint pointer) : base(pointer) { }
    public CrosshairGuiLayer() : base(0) { }
}
