using AIGraph;
using UnityEngine;

namespace ForgeCore;
public static class StackedVolumes {

    private static VolumeBoxes _boxes = new VolumeBoxes();

    // One per box, in the same order: the room whose volume a pick of that box returns.
    private static LG_Geomorph[] _rooms = Array.Empty<LG_Geomorph>();

    public static int Count => _boxes.Count;

    public static void Register(eDimensionIndex dimension, Vector3 localMin, Vector3 localMax, LG_Geomorph room) {
        if (room == null) {
            throw new ArgumentNullException(nameof(room));
        }

        Patches.Ensure("Level.StackedVolumes", typeof(GeomorphVolumeLookupHook));

        var transform = room.transform;
        var position = transform.position;
        // The box keeps world x/z and yaw in radians. The y limits are shifted by the room's
        // height, while the x/z limits stay local to the room. For example, a room at y 10 with
        // local y -2..6 gives 8..16.
        var box = new VolumeBox((int)dimension, position.x, position.z, transform.eulerAngles.y * Mathf.Deg2Rad, localMin.x, position.y + localMin.y, localMin.z, localMax.x, position.y + localMax.y, localMax.z);

        // Registering a room again replaces its box at the same index, so _boxes and _rooms stay
        // aligned.
        var registered = Array.FindIndex(_rooms, it => it.Pointer == room.Pointer);
        if (registered >= 0) {
            _boxes.Replace(registered, box);

            return;
        }

        _boxes.Add(box);
        _rooms = [.. _rooms, room];
    }

    /// <summary>The last level's volumes: a new map registers its own rooms.</summary>
    public static void Clear() {
        _boxes = new VolumeBoxes();
        _rooms = Array.Empty<LG_Geomorph>();
    }

    /// <summary>The game's own geomorph volume at the point; false when it finds none or only a collected one.</summary>
    public static bool Find(eDimensionIndex dimension, Vector3 position, out AIG_GeomorphNodeVolume volume) {
        // This asks the game's own lookup and ignores the registered boxes.
        var found = AIG_GeomorphNodeVolume.TryGetGeomorphVolume(0, dimension, position, out var candidate);
        volume = found && candidate != null && !candidate.WasCollected ? candidate : null;

        return volume != null;
    }

    private static AIG_GeomorphNodeVolume? VolumeOf(int index) {
        var room = _rooms[index];
        if (room == null || room.WasCollected) {
            return null;
        }

        var bound = room.m_nodeVolume?.TryCast<AIG_GeomorphNodeVolume>();

        return bound != null && !bound.WasCollected ? bound : null;
    }

    /// <summary>
    /// The volume of the registered box chosen for the point. False when no box is registered, or none whose
    /// room still has a volume is chosen.
    /// </summary>
    internal static bool TryPick(eDimensionIndex dimension, Vector3 position, out AIG_GeomorphNodeVolume? volume) {
        volume = null;
        if (_boxes.Count == 0) {
            return false;
        }

        // The filter passes only boxes whose room still has a live volume.
        var chosen = _boxes.Choose(0, (_, index) => VolumeOf(index) != null, (int)dimension, position.x, position.y, position.z);
        if (chosen < 0) {
            return false;
        }

        volume = VolumeOf(chosen);

        return volume != null;
    }
}
