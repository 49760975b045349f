// Stand-in for the game's SNet_StateReplicator<TState, TInteraction>, written from ForgeCore's callers.
namespace SNetwork;

/// <summary>A replicated state and the interactions that change it; holds the current state.</summary>
public class SNet_StateReplicator<TState, TInteraction> : Il2CppSystem.Object
{
    public SNet_StateReplicator(nint pointer) : base(pointer) { }
    public SNet_StateReplicator() : base(0) { }

    public TState State;
}
