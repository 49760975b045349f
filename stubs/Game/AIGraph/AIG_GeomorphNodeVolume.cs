// Stand-in for the game's AIG_GeomorphNodeVolume, written from ForgeCore's callers.
using UnityEngine;

namespace AIGraph;

/// <summary>A room's navigation volume. The level's volumes register in All, with their bounds.</summary>
public class AIG_GeomorphNodeVolume : Il2CppSystem.Object
{
    public AIG_GeomorphNodeVolume(nint pointer) : base(pointer)
    {
    }

    public AIG_GeomorphNodeVolume() : base(0)
    {
    }

    /// <summary>The level's volumes; a test fills it.</summary>
    public static readonly List<AIG_GeomorphNodeVolume> All = new();

    public eDimensionIndex DimensionIndex { get; set; }

    public Bounds Bounds { get; set; }

    /// <summary>The volume that holds the position (patched by the stacked-volume and Borken-cell hooks).</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static bool TryGetGeomorphVolume(float maxDistance, eDimensionIndex dimensionIndex, Vector3 pos, out AIG_GeomorphNodeVolume resultingGeoVolume)
    {
        foreach (var volume in All)
        {
            if (volume.DimensionIndex == dimensionIndex && volume.Bounds.Contains(pos))
            {
                resultingGeoVolume = volume;
                return true;
            }
        }

        resultingGeoVolume = null;
        return false;
    }
}
