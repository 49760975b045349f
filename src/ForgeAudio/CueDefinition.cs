namespace ForgeAudio;

/// <summary>One cue of cues.forge, as read: its layers and how it plays.</summary>
internal sealed class CueDefinition
{
    internal string Name = "";
    internal LayerDefinition[] Layers = [];
    /// <summary>A random gain from GainMin to Gain for each play.</summary>
    internal float GainMin = 1f, Gain = 1f;
    internal float PitchMin = 1f, PitchMax = 1f;
    internal bool Loop;
    /// <summary>A higher priority takes a seat from a lower one.</summary>
    internal int Priority = 50;
    internal int MaxVoices = 8;
    internal int MaxPerEmitter = 8;
    /// <summary>Seconds between two plays of the cue.</summary>
    internal float MinInterval;
    /// <summary>Whether the cue is heard through the level's environment (occlusion).</summary>
    internal bool Environment;
    /// <summary>0: as long as the clip.</summary>
    internal float MaxSeconds;
    internal string Bus = "";
    internal Place SelfPlace, OtherPlace;
    internal SpaceDefinition Space = new();

    /// <summary>Every layer's clips, each once, in order.</summary>
    internal string[] Clips => Layers.SelectMany(layer => layer.Clips).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>One plain layer plays its clips as they are; anything else is mixed at load.</summary>
    internal bool IsDirect => Layers.Length == 1 && Layers[0].Plain;
}
