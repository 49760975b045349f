using System;
using System.Collections.Generic;
using UnityEngine;

namespace ForgeUI;

/// <summary>The waypoints mods set, by id, as the compass shows them.</summary>
internal static class HudWaypoints
{
    private static readonly Dictionary<string, Waypoint> All = new(StringComparer.Ordinal);

    /// <summary>Adds the waypoint under an id; false when the id holds one already.</summary>
    internal static bool Add(string id, Waypoint waypoint) => All.TryAdd(id, waypoint);

    internal static bool Remove(string id) => All.Remove(id);

    /// <summary>Adds every waypoint to the compass, where its followed object stands when it has one.</summary>
    internal static void AddToCompass(CompassReading reading)
    {
        foreach (var waypoint in All.Values)
        {
            var at = waypoint.Follow != null && !waypoint.Follow.WasCollected ? waypoint.Follow.position : waypoint.Position;
            var colour = waypoint.Colour ?? Color.white;
            reading.Add(at.x, at.y + waypoint.Lift, at.z, waypoint.Kind, -1, false, colour.r, colour.g, colour.b, true);
        }
    }
}
