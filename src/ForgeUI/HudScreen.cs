using System;
using HarmonyLib;
using UnityEngine;

namespace ForgeUI
{
    /// <summary>
    /// Where the HUD strip sits on screen. It is sampled through the camera that draws the strip and handed on once
    /// the sampled run has settled.
    /// </summary>
    internal static class HudScreen
    {
        /// <summary>Seconds between searches for the camera that draws the strip.</summary>
        private const float Rescan = 1f;

        /// <summary>The camera that draws the strip's layer, or null until one is found.</summary>
        private static Camera _camera;

        /// <summary>When the camera may next be searched for.</summary>
        private static float _nextScan;

        /// <summary>Whether a missing camera has been reported, so it is reported once.</summary>
        private static bool _missingLogged;

        /// <summary>The strip's interface transform, so a position is read off where it is now and not where it was last frame.</summary>
        private static Transform _list;

        /// <summary>The centre's horizontal offset, in interface units.</summary>
        internal static float CentreX;

        /// <summary>The centre's vertical offset, in interface units.</summary>
        internal static float CentreY;

        /// <summary>Half the strip's width, in interface units.</summary>
        internal static float HalfWidth;

        /// <summary>Half the strip's height, in interface units.</summary>
        internal static float HalfHeight;

        /// <summary>The camera the level is drawn through, so an object in the level can be drawn through it as well.</summary>
        private static Camera _worldCamera;

        /// <summary>ForgeCore's sampler of the strip's measurements.</summary>
        private static readonly ScreenSampler Sampler = new();

        /// <summary>
        /// -1 matches no frame, so the first call always fetches.
        /// </summary>
        private static int _worldCameraFrame = -1;

        /// <summary>
        /// Bumped by one on every measurement ForgeCore hands through, so a widget keyed to where the screen stood
        /// when it was last set out can tell whether the screen has been measured again since it was.
        /// </summary>
        internal static int Version => Sampler.Version;

        /// <summary>The camera that draws the strip, or nothing once it is destroyed.</summary>
        internal static Camera Camera => _camera != null && !_camera.WasCollected ? _camera : null;

        /// <summary>The run over from the start, so a screen's first run is measured whole.</summary>
        internal static void Reset() => Sampler.Reset();

        /// <summary>
        /// Samples the strip's centre and its edges through the camera that draws it, and takes the settled
        /// measurement once a run over it has settled.
        /// </summary>
        internal static bool Measure(PUI_Inventory list)
        {
            // Without a camera nothing is added to the sampler.
            Camera camera = HudCamera(list);
            if (camera == null)
            {
                return false;
            }

            Transform lt = list.transform;
            // The transform and plane are taken from this frame before sampling, so rays hit where
            // the strip is now.
            _list = lt;
            _plane = new Plane(lt.forward, lt.position);
            // The key holds what the measurement depends on: screen size, camera zoom
            // (orthographic size or field of view) and the strip's scale.
            ScreenKey key = new(ForgeCore.Frame.ScreenWidth, ForgeCore.Frame.ScreenHeight, camera.orthographic ? camera.orthographicSize : camera.fieldOfView, lt.lossyScale.x);
            ScreenSample? sample = null;
            // Five rays, the centre and the middle of each edge. If any misses, the sample is null
            // but is still added.
            if (Sampler.Sampling && OnList(camera, 0.5f, 0.5f, out Vector3 centre, out float _) && OnList(camera, 0f, 0.5f, out Vector3 left, out float _) && OnList(camera, 1f, 0.5f, out Vector3 right, out float _) && OnList(camera, 0.5f, 0f, out Vector3 bottom, out float _) && OnList(camera, 0.5f, 1f, out Vector3 topPoint, out float _))
            {
                // Half extents: left at -400 and right at 400 give a half width of 400. Abs keeps
                // a mirrored strip positive.
                sample = new ScreenSample(centre.x, centre.y, Math.Abs(right.x - left.x) / 2f, Math.Abs(topPoint.y - bottom.y) / 2f);
            }

            Sampler.Add(key, sample);
            // Until the sampler is ready, the last settled values stay in place.
            if (!Sampler.Ready)
            {
                return false;
            }

            ScreenSample settled = Sampler.Settled;
            CentreX = settled.CentreX;
            CentreY = settled.CentreY;
            HalfWidth = settled.HalfWidth;
            HalfHeight = settled.HalfHeight;
            return true;
        }

        /// <summary>The plane of the strip, which a viewport ray is taken against.</summary>
        private static Plane _plane;

        /// <summary>The place a viewport point falls on the strip's own plane, in its own coordinates.</summary>
        private static bool OnList(Camera camera, float vx, float vy, out Vector3 local, out float depth)
        {
            local = default;
            Ray ray = camera.ViewportPointToRay(new Vector3(vx, vy, 0f));
            // A ray parallel to the plane, or one meeting it behind the camera, gives no point.
            if (!_plane.Raycast(ray, out depth) || !float.IsFinite(depth) || depth <= 0f)
            {
                return false;
            }

            // World to strip-local coordinates, including the strip's scale.
            local = _list.InverseTransformPoint(ray.GetPoint(depth));
            return float.IsFinite(local.x) && float.IsFinite(local.y);
        }

        /// <summary>
        /// Widens the edges to the corners of a box that fall on the strip, in the strip's own coordinates, taken
        /// through the camera that draws the strip.
        /// </summary>
        internal static bool Project(Bounds bounds, ref float left, ref float bottom, ref float right, ref float top)
        {
            Camera camera = Camera;
            if (camera == null || _list == null)
            {
                return false;
            }

            Vector3 min = bounds.min;
            Vector3 max = bounds.max;
            // A box flat in both x and y is skipped; one thin in only one axis still projects.
            if (max.x - min.x <= 1e-6f && max.y - min.y <= 1e-6f)
            {
                return false;
            }

            bool any = false;
            for (int i = 0; i < 8; i++)
            {
                // The bits of i choose min or max for each axis: i 5 gives max x, min y, max z.
                Vector3 point = new((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z);
                Vector3 viewport = camera.WorldToViewportPoint(point);
                // Corners behind the camera are skipped. The edges only widen, so the caller seeds
                // them with its starting extent.
                if (viewport.z <= 0f || !OnList(camera, viewport.x, viewport.y, out Vector3 local, out float _))
                {
                    continue;
                }

                left = Math.Min(left, local.x);
                right = Math.Max(right, local.x);
                bottom = Math.Min(bottom, local.y);
                top = Math.Max(top, local.y);
                any = true;
            }

            return any;
        }

        /// <summary>The strip's own point a viewport position falls on.</summary>
        internal static bool FromViewport(float vx, float vy, out float x, out float y)
        {
            x = y = 0f;
            Camera camera = Camera;
            if (camera == null || _list == null || !OnList(camera, vx, vy, out Vector3 local, out float _))
            {
                return false;
            }

            x = local.x;
            y = local.y;
            return true;
        }

        /// <summary>A box in the strip's own coordinates, in the strip camera's viewport coordinates, corners low-left and high-right.</summary>
        internal static bool ToViewport(HudBox box, out Vector2 low, out Vector2 high)
        {
            low = high = default;
            Camera camera = Camera;
            if (camera == null || _list == null)
            {
                return false;
            }

            // Both corners lie in the strip's plane at z 0; the viewport z is not used.
            Vector3 a = camera.WorldToViewportPoint(_list.TransformPoint(new Vector3(box.Left, box.Bottom, 0f)));
            Vector3 b = camera.WorldToViewportPoint(_list.TransformPoint(new Vector3(box.Right, box.Top, 0f)));
            // Min and max, because a rotated or mirrored strip can swap the corners.
            low = new Vector2(Math.Min(a.x, b.x), Math.Min(a.y, b.y));
            high = new Vector2(Math.Max(a.x, b.x), Math.Max(a.y, b.y));
            return true;
        }

        /// <summary>
        /// Where a point in the world falls on the HUD, through the camera the level is drawn with.
        /// <paramref name="behind"/> is whether that camera is looking the other way, reported rather than hidden.
        /// </summary>
        internal static bool WorldToHud(HudElement element, Vector3 world, out Vector2 point, out bool behind)
        {
            point = default;
            behind = false;
            // HalfWidth stays zero until the first settled measurement, and nothing is placed
            // before then.
            if (HalfWidth <= 0f)
            {
                return false;
            }

            Camera camera = WorldCamera();
            if (camera == null)
            {
                return false;
            }

            Vector3 viewport = camera.WorldToViewportPoint(world);
            // Behind is only reported; x and y are still computed for such a point.
            behind = viewport.z < 0f;
            (float x, float y) = ScreenMath.ViewportToHud(viewport.x, viewport.y, HalfWidth, HalfHeight);
            point = new Vector2(x, y);
            return true;
        }

        internal static Camera WorldCamera()
        {
            int frame = ForgeCore.Frame.Count;
            // Cached for one frame, a null result included. A camera whose native object is gone
            // is fetched again.
            if (_worldCameraFrame == frame && (_worldCamera == null || !_worldCamera.WasCollected))
            {
                return _worldCamera;
            }

            _worldCameraFrame = frame;
            return _worldCamera = ForgeCore.Players.WorldCamera();
        }

        /// <summary>
        /// The camera that draws the strip's layer: one under the game's interface root first, then any camera.
        /// Searched at most once every <see cref="Rescan"/> seconds while none is found.
        /// </summary>
        private static Camera HudCamera(PUI_Inventory list)
        {
            // WasCollected is true when the native object behind the wrapper is gone, which a
            // Unity null check alone may miss.
            if (_camera != null && !_camera.WasCollected)
            {
                return _camera;
            }

            _camera = null;
            float now = ForgeCore.Frame.GameTime;
            // The search runs at most once per Rescan seconds of game time while no camera is
            // found.
            if (now < _nextScan)
            {
                return null;
            }

            _nextScan = now + Rescan;
            // One bit for the strip's layer: layer 5 gives mask 32.
            int mask = 1 << list.gameObject.layer;
            Transform root = GuiManager.Current != null ? GuiManager.Current.m_root : null;
            if (root != null)
            {
                // true includes inactive cameras under the interface root.
                foreach (Camera camera in root.GetComponentsInChildren<Camera>(true))
                {
                    if ((camera.cullingMask & mask) != 0)
                    {
                        return Found(camera);
                    }
                }
            }

            foreach (Camera camera in UnityEngine.Camera.allCameras)
            {
                if ((camera.cullingMask & mask) != 0)
                {
                    return Found(camera);
                }
            }

            // Reported only once per session; the flag is never reset.
            if (!_missingLogged)
            {
                _missingLogged = true;
                Plugin.Error("ui-no-camera-draws-hud-layer-hud", "No camera draws the HUD layer " + list.gameObject.layer.ToString() + "; HUD elements stay off.");
            }

            return null;
        }

        /// <summary>Keeps the camera found.</summary>
        private static Camera Found(Camera camera)
        {
            _camera = camera;
            return camera;
        }
    }
}
