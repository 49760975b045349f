// Stand-in for UnityEngine.Time, written from ForgeCore's callers: the stand-in engine's frames (EngineLoop.RunFrame)
// advance it, so the clocks are frame time, real time included.
namespace UnityEngine;

public static class Time
{
    public static float time { get; internal set; }

    public static float deltaTime { get; internal set; }

    public static float unscaledTime { get; internal set; }

    public static float unscaledDeltaTime { get; internal set; }

    public static float realtimeSinceStartup => unscaledTime;

    public static float fixedTime { get; internal set; }

    public static float fixedDeltaTime { get; set; } = 0.02f;

    public static int frameCount { get; internal set; }

    public static float timeScale { get; set; } = 1f;
}
