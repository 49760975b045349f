// Stand-in for the game's ScoutAntennaDetection, written from ForgeCore's callers.

/// <summary>A scout's antenna detection.</summary>
public class ScoutAntennaDetection : Il2CppSystem.Object
{
    public ScoutAntennaDetection(nint pointer) : base(pointer)
    {
    }

    public ScoutAntennaDetection() : base(0)
    {
    }

    public eDetectionState State { get; private set; }

    public void Despawn()
    {
    }

    public void SetState(eDetectionState state, bool sync) => State = state;

    public void SetTargets(Il2CppSystem.Collections.Generic.List<Agents.AgentTarget> targets)
    {
    }
}
