// The stand-in engine's frame loop (no Unity counterpart; not named Engine, which ForgeAudio names), for the start and the tests: a frame advances Time, runs
// the fixed steps that fall due, then Update and LateUpdate on the live, enabled behaviours of active objects (their
// own methods by name, as Unity calls them), then renders: each subscriber of Rendering (the cameras) has its turn.
namespace UnityEngine;

public static class EngineLoop
{
    /// <summary>Raised once a frame after LateUpdate, where Unity renders its cameras.</summary>
    public static event Action Rendering;

    public static void RunFrame(float deltaTime = 1f / 60)
    {
        Time.frameCount++;
        Time.unscaledDeltaTime = deltaTime;
        Time.unscaledTime += deltaTime;
        Time.deltaTime = deltaTime * Time.timeScale;
        Time.time += Time.deltaTime;
        while (Time.fixedTime + Time.fixedDeltaTime <= Time.time)
        {
            Time.fixedTime += Time.fixedDeltaTime;
            Call("FixedUpdate");
        }
        Call("Update");
        Call("LateUpdate");
        Rendering?.Invoke();
        Input.EndFrame();
    }

    /// <summary>Ends the run as quitting does: every object is destroyed, so behaviours get OnDestroy.</summary>
    public static void Quit()
    {
        foreach (var o in Object.LiveObjects())
            if (o is GameObject { transform.parent: null } root)
                Object.Destroy(root);
    }

    private static void Call(string method)
    {
        foreach (var o in Object.LiveObjects())
            if (o is MonoBehaviour { WasCollected: false } behaviour && behaviour.isActiveAndEnabled)
                behaviour.Call(method);
    }
}
