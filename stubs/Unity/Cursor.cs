// Stand-in for UnityEngine.Cursor and CursorLockMode, written from ForgeCore's callers.
namespace UnityEngine;

public static class Cursor
{
    public static CursorLockMode lockState { get; set; }

    public static bool visible { get; set; } = true;
}

public enum CursorLockMode
{
    None = 0,
    Locked = 1,
    Confined = 2,
}
