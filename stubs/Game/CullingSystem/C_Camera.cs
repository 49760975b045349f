// Stand-in for the game's C_Camera, written from ForgeCore's callers.

namespace CullingSystem;

/// <summary>The culling camera; Current is set by a test.</summary>
public class C_Camera : UnityEngine.MonoBehaviour
{
    public C_Camera(nint pointer) : base(pointer)
    {
    }

    public C_Camera() : base(0)
    {
    }

    public static C_Camera Current { get; set; }

    public C_MovingCuller m_cullAgent;
}
