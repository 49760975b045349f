// Stand-in for the game's LG_Factory, written from ForgeCore's callers.
namespace LevelGeneration;

/// <summary>Builds the level in batches, and tells who listens when it starts, finishes a batch and is done.</summary>
public class LG_Factory : Il2CppSystem.Object
{
    public LG_Factory(nint pointer) : base(pointer) { }
    public LG_Factory() : base(0) { }

    public static Il2CppSystem.Action OnFactoryBuildStart;
    public static Il2CppSystem.Action OnFactoryBuildDone;
    public static Il2CppSystem.Action<BatchName> OnFactoryBatchDone;

    /// <summary>A build batch.</summary>
    public enum BatchName
    {
    }
}
