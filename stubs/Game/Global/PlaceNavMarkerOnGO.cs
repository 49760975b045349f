// Stand-in for the game's PlaceNavMarkerOnGO (the marker a player or object carries), written from ForgeCore's callers.
using System.Runtime.CompilerServices;
using UnityEngine;

public class PlaceNavMarkerOnGO : MonoBehaviour
{
    public PlaceNavMarkerOnGO(nint pointer) : base(pointer) { }
    public PlaceNavMarkerOnGO() : base(0) { }

    /// <summary>The player the marker is on, for a teammate's marker.</summary>
    public Player.PlayerAgent m_player;
    public NavMarker m_marker;

    /// <summary>The game refreshes the marker's text (name, health, distance).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateExtraInfo()
    {
        if (m_marker != null && m_marker.m_title != null) m_marker.m_title.text = m_marker.Title;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy() { }
}
