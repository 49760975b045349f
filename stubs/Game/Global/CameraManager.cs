// Stand-in for the game's CameraManager, written from ForgeCore's callers.

/// <summary>Which camera is the current one; a test sets it.</summary>
public static class CameraManager
{
    public static CameraController CurrentCam { get; set; }
}
