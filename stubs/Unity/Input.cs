// Stand-in for UnityEngine.Input, written from ForgeCore's callers: the keys and mouse buttons held are a set that
// the start or a test fills; a key is down in the frame where it became held and up in the frame where it was let go
// (EngineLoop.RunFrame moves the frames on).
namespace UnityEngine;

public static class Input
{
    /// <summary>The keys held now; mouse buttons are KeyCode.Mouse0 and on.</summary>
    public static readonly HashSet<KeyCode> Held = new();

    /// <summary>The raw axis values by name ("Mouse X", "Mouse Y").</summary>
    public static readonly Dictionary<string, float> Axes = new();

    private static readonly HashSet<KeyCode> HeldLastFrame = new();

    public static Vector3 mousePosition { get; set; }

    public static Vector2 mouseScrollDelta { get; set; }

    public static bool GetKey(KeyCode key) => Held.Contains(key);

    public static bool GetKeyDown(KeyCode key) => Held.Contains(key) && !HeldLastFrame.Contains(key);

    public static bool GetKeyUp(KeyCode key) => !Held.Contains(key) && HeldLastFrame.Contains(key);

    public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);

    public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);

    public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);

    public static float GetAxisRaw(string axisName) => Axes.TryGetValue(axisName, out float value) ? value : 0f;

    /// <summary>Ends a frame: what is held now was held last frame in the next one.</summary>
    internal static void EndFrame()
    {
        HeldLastFrame.Clear();
        HeldLastFrame.UnionWith(Held);
    }
}
