using System;

namespace ForgeVisual;

internal static class VisualFrame
{
    /// <summary>Per-frame update for gun models and the scene.</summary>
    internal static void Update()
    {
        // Gun models and the scene are wrapped separately, so a gun failure still lets the scene
        // tick.
        try { GunMount.TickAll(); }
        catch (Exception ex) { Plugin.Logger.ErrorOnce("visual-gun-model-update-failed", $"ForgeVisual gun model update failed: {ex}"); }
        try { Scene.Tick(); }
        catch (Exception ex) { Plugin.Logger.ErrorOnce("visual-frame-update-failed", $"ForgeVisual frame update failed: {ex}"); }
    }

    internal static void LateUpdate()
    {
        /* Each step in its own try, so one failing step does not stop the rest. */
        try { PoseCopy.WakeAll(); } catch (Exception ex) { Scene.StepFailed("pose copies by sight", ex); }
        try { JointPlayer.TickAll(); } catch (Exception ex) { Scene.StepFailed("joint clips", ex); }
        try { PoseCopy.TickAll(); } catch (Exception ex) { Scene.StepFailed("pose copies", ex); }
        try { Chains.TickAll(); } catch (Exception ex) { Scene.StepFailed("chain physics", ex); }
        try { FirstPersonArms.TickAll(); } catch (Exception ex) { Scene.StepFailed("first-person arms", ex); }
        try { FirstPersonWear.TickAll(); } catch (Exception ex) { Scene.StepFailed("first-person wear", ex); }
        // Drawn once everything held has been placed for the frame, so batches under a held item follow it.
        try { InstancedMeshBatches.Draw(); } catch (Exception ex) { Scene.StepFailed("instanced meshes", ex); }
        // CameraFacing.NewFrame runs without a try, and only after the pose, chain and
        // first-person steps; the outline tick follows it.
        CameraFacing.NewFrame();
        try { OutlineDraw.Tick(); }
        catch (Exception ex) { Plugin.Logger.ErrorOnce("visual-outline-update-failed", $"ForgeVisual outline update failed: {ex}"); }
    }
}
