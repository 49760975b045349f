// Stand-in for the game's RundownProgression, written from ForgeCore's callers.

namespace DropServer;

/// <summary>A player's progression through a rundown.</summary>
public class RundownProgression : Il2CppSystem.Object
{
    public RundownProgression(nint pointer) : base(pointer)
    {
    }

    public RundownProgression() : base(0)
    {
    }


    /// <summary>Completions by expedition key.</summary>
    public Il2CppSystem.Collections.Generic.Dictionary<string, Expedition> Expeditions;

    public void UpdateExpeditionCompletion(string expeditionKey, ExpeditionLayerMask layers, bool allClear)
    {
        Expeditions ??= new();
        if (!Expeditions.TryGetValue(expeditionKey, out var expedition))
            Expeditions.Add(expeditionKey, expedition = new Expedition());
        expedition.Completions++;
        if ((layers & ExpeditionLayerMask.Secondary) != 0) expedition.SecondaryCompletions++;
        if ((layers & ExpeditionLayerMask.Third) != 0) expedition.ThirdCompletions++;
        if (allClear) expedition.AllClears++;
    }

    /// <summary>One expedition's completions.</summary>
    public class Expedition : Il2CppSystem.Object
    {
        public Expedition(nint pointer) : base(pointer) { }
        public Expedition() : base(0) { }

        public int Completions;
        public int SecondaryCompletions;
        public int ThirdCompletions;
        public int AllClears;
    }
}
