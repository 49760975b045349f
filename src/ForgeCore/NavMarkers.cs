using Il2CppInterop.Runtime;
using UnityEngine;

namespace ForgeCore;

/// <summary>
/// The game's in-world navigation markers, placed and removed through the
/// live marker layer.
/// </summary>
public static class NavMarkers
{
    /// <summary>
    /// Whether the marker layer exists right now.
    /// </summary>
    public static bool Available
    {
        // WasCollected is checked as well as null, so a wrapper whose native layer is gone counts
        // as unavailable.
        get { var l = GuiManager.NavMarkerLayer; return l != null && !l.WasCollected; }
    }

    /// <summary>
    /// The live marker layer, or null off-game.
    /// </summary>
    public static NavMarkerLayer? Layer
    {
        get { var l = GuiManager.NavMarkerLayer; return l == null || l.WasCollected ? null : l; }
    }

    /// <summary>
    /// Places a custom marker tracking an object, or returns null when there is
    /// no layer or the marker was not created.
    /// </summary>
    /// <param name="destroyDelay">The delay passed on to the game's marker placement.</param>
    public static NavMarker? Place(NavMarkerOption options, GameObject tracking, string title,
        float destroyDelay = 0f)
    {
        // A missing layer short-circuits, so no call reaches the game off-game.
        var marker = Layer?.PlaceCustomMarker(options, tracking, title, destroyDelay, false);
        // A collected marker is treated the same as one that was never created.
        return marker != null && !marker.WasCollected ? marker : null;
    }

    /// <summary>Removes a marker. A no-op off-game.</summary>
    public static void Remove(NavMarker marker)
    {
        // A marker that is already collected is never passed to the game.
        if (!marker.WasCollected) Layer?.RemoveMarker(marker);
    }
}
