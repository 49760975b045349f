/*
 * Drives the per-frame work. Update stamps the frame clock, then runs the core ticks, then the
 * interface, audio and visual updates, and finally the registered update callbacks. Each group
 * sits in its own try block, so a throw in one group is logged and the groups after it still run.
 * LateUpdate and FixedUpdate follow the same pattern. OnDestroy shuts audio down, runs the quit
 * callbacks and flushes the store.
 */
using System;
using UnityEngine;

namespace ForgeCore;

/// <summary>
/// Runs the frame work of the core and of the interface, audio and visual parts; a failing part
/// is logged and the others go on.
/// </summary>
internal sealed class CoreDriver : MonoBehaviour
{
    /// <summary>
    /// The pointer constructor is what lets the native side create this component.
    /// </summary>
    public CoreDriver(nint pointer) : base(pointer)
    {
    }

    private void Update()
    {
        // The stamp comes before the core ticks, which read Frame.UnscaledTime and Frame.GameTime.
        Frame.Stamp();
        try
        {
            Net.Node.Tick(Frame.UnscaledTime);
            SoloDrop.Tick();
            Enemies.TickZones(Frame.GameTime);
            LandingWork.Tick();
        }
        catch (Exception e)
        {
            Failed("core", e);
        }
        try
        {
            ForgeUI.UIKitFrame.Update();
        }
        catch (Exception e)
        {
            Failed("ui", e);
        }
        try
        {
            ForgeAudio.AudioDriver.Update();
        }
        catch (Exception e)
        {
            Failed("audio", e);
        }
        try
        {
            ForgeVisual.VisualFrame.Update();
        }
        catch (Exception e)
        {
            Failed("visual", e);
        }
        // Registered callbacks run after all four parts and sit outside any try block here.
        Frame.Updates.Run();
    }

    private void LateUpdate()
    {
        try
        {
            ForgeUI.UIKitFrame.LateUpdate();
        }
        catch (Exception e)
        {
            Failed("ui late", e);
        }
        try
        {
            ForgeVisual.VisualFrame.LateUpdate();
        }
        catch (Exception e)
        {
            Failed("visual late", e);
        }
        Frame.LateUpdates.Run();
    }

    private void FixedUpdate()
    {
        Frame.FixedUpdates.Run();
    }

    private void OnDestroy()
    {
        try
        {
            ForgeAudio.AudioDriver.Shutdown();
        }
        catch (Exception e)
        {
            Failed("audio quit", e);
        }
        // Quit callbacks run after audio shutdown and before the store flush.
        Frame.Quits.Run();
        try
        {
            Store.Flush();
        }
        catch (Exception e)
        {
            Failed("store flush", e);
        }
    }

    private static void Failed(string part, Exception error)
    {
        // Every part passes the same key to ErrorOnce and differs only in the message text.
        Plugin.Logger.ErrorOnce("core-frame-update-failed", "ForgeCore frame update (" + part + ") failed: " + error);
    }
}
