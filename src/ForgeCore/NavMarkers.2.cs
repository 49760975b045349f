using Il2CppInterop.Runtime;

namespace ForgeCore;

/// <summary>The engine's single navigation marker layer. Mods ask it to show a marker and forget
/// it; the handle is only good until the layer goes down, so this hands it back for that case.</summary>
public static class NavMarkers
{
    public static bool Available
    {
        get
        {
            var layer = GuiManager.NavMarkerLayer;
            // The layer can be dropped between reads, so each access checks it afresh.
            return layer is not null && !layer.WasCollected;
        }
    }

    public static global::NavMarkerLayer? Layer
    {
        get
        {
            var layer = GuiManager.NavMarkerLayer;
            return layer is null || layer.WasCollected ? null : layer;
        }
    }

    public static global::NavMarker? Place(
        global::NavMarkerOption options,
        UnityEngine.GameObject tracking,
        string title,
        float destroyDelay = 0
    )
    {
        // With no layer this yields null instead of throwing.
        var marker = Layer?.PlaceCustomMarker(options, tracking, title, destroyDelay);
        return marker != null && !marker.WasCollected ? marker : null;
    }

    public static void Remove(global::NavMarker marker)
    {
        // Removing from a layer that is already gone does nothing.
        if (!marker.WasCollected) Layer?.RemoveMarker(marker);
    }
}
