// Stand-in for the game's ModifierInstance, written from ForgeCore's callers.

/// <summary>One agent's table of modifier contributions, by id.</summary>
public class ModifierInstance : Il2CppSystem.Object
{
    public ModifierInstance(nint pointer) : base(pointer)
    {
    }

    public ModifierInstance() : base(0)
    {
    }

    public Il2CppSystem.Collections.Generic.Dictionary<uint, AgentModifierManager.ModifierValue> m_idToModificationInstanceValue = new();
}
