// Stand-in for the game's effect manager (FX_EffectSystem.FX_Manager), written from ForgeCore's callers: its pool
// of point lights hands out a fresh record each time and takes records back.
namespace FX_EffectSystem;

public class FX_Manager : Il2CppSystem.Object
{
    public FX_Manager(nint pointer) : base(pointer)
    {
    }

    public FX_Manager()
    {
    }

    /// <summary>The records handed out and not yet taken back.</summary>
    public static readonly List<FX_PointLight> Allocated = new();

    public static bool TryAllocateFXLight(out FX_PointLight light, bool forceAllocate)
    {
        light = new FX_PointLight { m_isInUse = true };
        lock (Allocated)
            Allocated.Add(light);
        return true;
    }

    public static void DeallocateFXLight(FX_PointLight light)
    {
        light.m_isInUse = false;
        lock (Allocated)
            Allocated.Remove(light);
    }
}
