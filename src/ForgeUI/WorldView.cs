using System;
using UnityEngine;

namespace ForgeUI;

/// <summary>The half of <see cref="WorldView"/> that reads the camera.</summary>
internal static partial class WorldView
{
    /// <summary>
    /// Takes this frame's clip and eye from the gameplay camera, which is looked up again at most
    /// every <see cref="CameraRecheck"/> seconds while it is missing or gone. False without one.
    /// </summary>
    private static bool Refresh()
    {
        try
        {
            if (_camera == null || _camera.WasCollected)
            {
                _camera = null;
                _transform = null;
                float now = ForgeCore.Frame.GameTime;
                if (now < _nextCamera) return false;
                _nextCamera = now + CameraRecheck;
                _camera = HudScreen.WorldCamera();
                if (_camera == null) return false;
                _transform = _camera.transform;
            }

            _clip = ClipTransform.Of(_camera);
            _eye = _transform!.position;
            _failed = false;
            return true;
        }
        catch (Exception error)
        {
            // Reported once per run of failures; a frame that reads again clears it.
            if (!_failed) Plugin.Error("ui-world-view-unreadable", "The gameplay camera could not be read; world labels stay off until it can: " + error);
            _failed = true;
            _camera = null;
            return false;
        }
    }
}
