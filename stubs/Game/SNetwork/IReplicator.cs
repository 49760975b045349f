// Stand-in for the game's IReplicator (an interface, which Il2CppInterop wraps as a class), written from ForgeCore's
// callers.
namespace SNetwork;

/// <summary>Something the game replicates under a key: its type and its name.</summary>
public class IReplicator : Il2CppSystem.Object
{
    public IReplicator(nint pointer) : base(pointer) { }
    public IReplicator() : base(0) { }

    public string Type = "";
    public string name = "";
}
