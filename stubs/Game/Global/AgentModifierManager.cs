// Stand-in for the game's AgentModifierManager, written from ForgeCore's callers.
using Agents;

/// <summary>The agents' modifier contributions. Current is set by a test.</summary>
public class AgentModifierManager : Il2CppSystem.Object
{
    public AgentModifierManager(nint pointer) : base(pointer)
    {
    }

    public AgentModifierManager() : base(0)
    {
    }

    public static AgentModifierManager Current { get; set; }

    /// <summary>Set when contributions are synced.</summary>
    public Il2CppSystem.Object m_modificationPacket;

    private static readonly Dictionary<nint, ModifierInstance> Instances = new();
    private static uint _nextId;

    public static bool TryGetModifierInstance(Agent agent, out ModifierInstance instance)
        => Instances.TryGetValue(agent.Pointer, out instance);

    public static uint AddModifierValue(Agent agent, AgentModifier modifier, float value, float deltaPerSec)
    {
        if (!Instances.TryGetValue(agent.Pointer, out var instance))
            Instances[agent.Pointer] = instance = new ModifierInstance();
        var id = ++_nextId;
        instance.m_idToModificationInstanceValue.Add(id, new ModifierValue
        {
            Modifier = modifier,
            OriginalValue = value,
            CachedValue = value,
            DeltaPerSec = deltaPerSec,
            TimeStamp = UnityEngine.Time.time,
        });
        return id;
    }

    public static uint AddSyncedModifierValue(Agent agent, AgentModifier modifier, float value, float deltaPerSec)
        => AddModifierValue(agent, modifier, value, deltaPerSec);

    public static void ApplyModifier(Agent agent, AgentModifier modifier, float value)
    {
    }

    public static void ClearModifierChange(uint id)
    {
        foreach (var instance in Instances.Values)
            instance.m_idToModificationInstanceValue.Remove(id);
    }

    public static void ClearSyncedModifierChange(uint id) => ClearModifierChange(id);

    /// <summary>One contribution.</summary>
    public class ModifierValue : Il2CppSystem.Object
    {
        public ModifierValue(nint pointer) : base(pointer)
        {
        }

        public ModifierValue() : base(0)
        {
        }

        public AgentModifier Modifier;

        public float OriginalValue;

        public float CachedValue;

        public float DeltaPerSec;

        public float TimeStamp;
    }
}
