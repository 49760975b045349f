/*
 * Queues three landing-screen jobs under the "EvtaNix.ForgeCore" owner: decal preparation, the
 * effect bundle load, and a warm-up draw. The draw obtains the marker material and makes four
 * effect materials, then draws each once on a quad through an offscreen camera into a tiny
 * temporary target. The target and the four materials made here are released afterwards, whatever
 * happens. Any exception is logged, and the shaders then compile on their first real draw.
 */
using ForgeCore;
using UnityEngine;

namespace ForgeVisual;

/// Draws each of the effect materials once, into a small offscreen target, while the landing
/// screen is up, so their shaders are compiled before their first real draw.
internal static class ShaderWarm
{
    private const int Layer = 31; // Unity's unused layer 31: the draw is never seen
    internal static void Queue()
    {
        LandingWork.Add(
            "EvtaNix.ForgeCore", "decal-marks", Decals.Prepare);
        LandingWork.Add(
            "EvtaNix.ForgeCore", "forge-effects", EffectBundle.Load);
        LandingWork.Add("EvtaNix.ForgeCore", "shaders", Draw);
    }

    private static void Draw()
    {
        RenderTexture? target = null;
        Material? additive = null;
        Material? alpha = null;
        Material? procedural = null;
        Material? proceduralHeld = null;
        try
        {
            var marker = Shaders.Marker();
            additive = Shaders.Make(SolidTextures.White, FxBlend.Additive,
                "ForgeVisual warm additive");
            alpha = Shaders.Make(SolidTextures.White, FxBlend.Alpha, "ForgeVisual warm alpha");
            procedural = Procedural.CreateMaterial(FxBlend.Additive, false,
                "ForgeVisual warm procedural");
            proceduralHeld = Procedural.CreateMaterial(
                FxBlend.Additive, true, "ForgeVisual warm procedural (first person)");
            // If any material could not be obtained, nothing is drawn, and the finally block still
            // destroys those that were made.
            if (marker == null || additive == null || alpha == null || procedural == null ||
                proceduralHeld == null)
            {
                return;
            }

            // A 16 by 16 target with a 16-bit depth buffer is enough to make each shader draw.
            target = RenderTexture.GetTemporary(16, 16, 16);
            var quad = Shaders.Quad();
            OffscreenCamera.Render(target, camera =>
            {
                camera.orthographic = true;
                // The quad sits 2 units ahead, well inside the 0.1 to 10 clip range and the
                // orthographic view of half-height 1.
                camera.orthographicSize = 1f;
                camera.nearClipPlane = 0.1f;
                camera.farClipPlane = 10f;
                // int.MinValue has only bit 31 set, so the camera sees layer 31 alone, the layer
                // every DrawMesh below uses.
                camera.cullingMask = int.MinValue; // nothing but the mesh
                // Far below the level, facing a quad two units ahead of the camera.
                var place = new Vector3(0f, -10000f, 0f);
                camera.transform.SetPositionAndRotation(place, Quaternion.identity);
                var warm = Matrix4x4.TRS(place + new Vector3(0f, 0f, 2f),
                    Quaternion.Euler(0f, 180f, 0f), Vector3.one);
                foreach (var material in new[] { marker, additive, alpha, procedural,
                             proceduralHeld })
                {
                    Graphics.DrawMesh(quad, warm, material, Layer, camera);
                }
            });
        }
        catch (Exception ex)
        {
            Plugin.Logger.Error("visual-shaders-could-not-be-drawn-ahead",
                "ForgeVisual shaders could not be drawn ahead of use (their first real draw " +
                "pays for it): " + ex);
        }
        finally
        {
            if (target != null)
            {
                RenderTexture.ReleaseTemporary(target);
            }
            // Only the four materials made in this method are destroyed; the marker from
            // Shaders.Marker is left alone.
            if (additive != null) UnityEngine.Object.Destroy(additive);
            if (alpha != null) UnityEngine.Object.Destroy(alpha);
            if (procedural != null) UnityEngine.Object.Destroy(procedural);
            if (proceduralHeld != null) UnityEngine.Object.Destroy(proceduralHeld);
        }
    }
}
