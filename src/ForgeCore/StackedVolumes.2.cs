using System;
using System.Collections.Generic;
using AIGraph;
using HarmonyLib;
using UnityEngine;

namespace ForgeCore;

// Several rooms stacked one above another in the same dimension. Each
// registered room carries a box about its position and rotation, and the
// game's geomorph volume lookup is answered from the box that holds the
// position.
public static class StackedVolumes
{
    static VolumeBoxes _boxes = new VolumeBoxes();

    // Parallel to the boxes, so a box's index is its room's index.
    static LG_Geomorph[] _rooms = Array.Empty<LG_Geomorph>();

    public static int Count => _boxes.Count;

    // The box is the room's local bounds about its final position, turned by
    // its rotation about the vertical axis. A room registered again replaces
    // its box.
    public static void Register(eDimensionIndex dimension, Vector3 localMin,
        Vector3 localMax, LG_Geomorph room)
    {
        if (room == null)
            throw new ArgumentNullException(nameof(room));

        // The lookup hook is only needed once a room is registered, so it is applied on first use
        // here.
        Patches.Ensure("Level.StackedVolumes", typeof(GeomorphVolumeLookupHook));

        var t = room.transform;
        var p = t.position;
        // The vertical extent is shifted by the room's height, while x and z stay local and are
        // turned about the room's position by the yaw in radians, e.g. 90 degrees becomes about
        // 1.571.
        var box = new VolumeBox((int)dimension, p.x, p.z,
            t.eulerAngles.y * Mathf.Deg2Rad,
            localMin.x, p.y + localMin.y, localMin.z,
            localMax.x, p.y + localMax.y, localMax.z);

        // Compared by native identity: LG_Geomorph has no value equality, so a
        // second managed instance of the same room would not match otherwise.
        var i = Array.FindIndex(_rooms, registered =>
            registered.Pointer == room.Pointer);
        if (i >= 0)
        {
            _boxes.Replace(i, box);
            return;
        }

        // A new room is appended to both the boxes and the rooms, keeping their indices equal.
        _boxes.Add(box);
        var rooms = new LG_Geomorph[_rooms.Length + 1];
        _rooms.CopyTo(rooms, 0);
        rooms[^1] = room;
        _rooms = rooms;
    }

    // Drops every registered room.
    public static void Clear()
    {
        // Fresh collections replace the old ones rather than being emptied, so the rooms and boxes
        // are reset together.
        _boxes = new VolumeBoxes();
        _rooms = Array.Empty<LG_Geomorph>();
    }

    // The volume the game's own lookup at index zero reports for the
    // position, or null for none.
    public static bool Find(eDimensionIndex dimension, Vector3 position,
        out AIG_GeomorphNodeVolume volume)
    {
        // This goes through the game's lookup, so registered boxes are consulted first by the
        // hook.
        var hit = AIG_GeomorphNodeVolume.TryGetGeomorphVolume(0, dimension,
            position, out var found);

        volume = hit && found != null && !found.WasCollected ? found : null;
        return volume != null;
    }

    // The live node volume of a registered room, or null.
    static AIG_GeomorphNodeVolume VolumeOf(int index)
    {
        var room = _rooms[index];
        if (room == null || room.WasCollected)
            return null;
        // A room whose node volume is missing, of another type, or already collected counts as
        // having none.
        var volume = room.m_nodeVolume?.TryCast<AIG_GeomorphNodeVolume>();
        return volume != null && !volume.WasCollected ? volume : null;
    }

    internal static bool TryPick(eDimensionIndex dimension, Vector3 position,
        out AIG_GeomorphNodeVolume volume)
    {
        volume = null;
        if (_boxes.Count == 0)
            return false;
        // Only boxes whose room still has a live volume may be chosen, so a collected room falls
        // through to the game.
        var hit = _boxes.Choose(0, (_, i) => VolumeOf(i) != null,
            (int)dimension, position.x, position.y, position.z);
        if (hit < 0)
            return false;
        volume = VolumeOf(hit);
        return volume != null;
    }
}

static class GeomorphVolumeLookupHook
{
    // A position inside a registered box answers with that room's volume;
    // any other position is left to the game.
    [HarmonyLib.HarmonyPatch(typeof(AIGraph.AIG_GeomorphNodeVolume), "TryGetGeomorphVolume")]
    [HarmonyLib.HarmonyPrefix]
    [HarmonyLib.HarmonyPriority(800)]
    static bool Prefix(eDimensionIndex dimensionIndex, UnityEngine.Vector3 pos,
        ref AIGraph.AIG_GeomorphNodeVolume resultingGeoVolume, ref bool __result)
    {
        // Returning true lets the game's own lookup run for positions outside every registered
        // box.
        if (!StackedVolumes.TryPick(dimensionIndex, pos, out var volume))
            return true;

        resultingGeoVolume = volume;
        __result = true;
        // Returning false skips the game's lookup, since the result is already set.
        return false;
    }
}
