using UnityEngine;

namespace ForgeCore;
internal static class SpareLayers {

    /// <summary>The highest unnamed layer from 30 down to 8 that no camera renders; -1 when there is none.</summary>
    internal static int Unseen() {
        var seen = 0;
        foreach (var camera in Camera.allCameras) {
            seen |= camera.cullingMask;
        }

        // Layer 31 is never returned, and a named layer counts as taken even when no camera
        // renders it.
        for (var layer = 30; layer >= 8; layer--) {
            if ((seen & 1 << layer) != 0 || !string.IsNullOrEmpty(LayerMask.LayerToName(layer))) {
                continue;
            }

            return layer;
        }

        return -1;
    }
}
