// Stand-in for the game's CameraController, written from ForgeCore's callers.

/// <summary>A camera the game can look through.</summary>
public class CameraController : UnityEngine.MonoBehaviour
{
    public CameraController(nint pointer) : base(pointer)
    {
    }

    public CameraController() : base(0)
    {
    }

    public UnityEngine.Camera m_camera;
}
