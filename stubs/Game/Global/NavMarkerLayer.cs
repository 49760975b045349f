// Stand-in for the game's NavMarkerLayer, written from ForgeCore's callers: it places markers as children of
// itself and removes them.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class NavMarkerLayer : MonoBehaviour
{
    public NavMarkerLayer(nint pointer) : base(pointer) { }
    public NavMarkerLayer() : base(0) { }

    public readonly List<NavMarker> Markers = new();

    /// <summary>
    /// This stub ignores options, trackingObj, destroyDelay and worldPositionOnly, unlike the game,
    /// where the marker follows trackingObj.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public NavMarker PlaceCustomMarker(NavMarkerOption options, GameObject trackingObj, string title, float destroyDelay = 0f, bool worldPositionOnly = false)
    {
        var go = new GameObject("NavMarker");
        go.transform.SetParent(transform, false);
        var marker = go.AddComponent<NavMarker>();
        var text = new GameObject("Title");
        text.transform.SetParent(go.transform, false);
        marker.m_title = text.AddComponent<TextMeshPro>();
        marker.SetTitle(title);
        Markers.Add(marker);
        return marker;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveMarker(NavMarker marker)
    {
        Markers.Remove(marker);
        UnityEngine.Object.Destroy(marker.gameObject);
    }
}
