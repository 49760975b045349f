namespace ForgeAudio;

/// <summary>How a cue sounds in the world: the distances it fades over, how far it is spatial,
/// its spread and Doppler, whether it is culled beyond its far distance, and its curve.</summary>
internal sealed class SpaceDefinition
{
    internal float Near = 2f;
    internal float Far = 30f;
    /// <summary>0 is flat (2D), 1 fully spatial.</summary>
    internal float Blend = 1f;
    internal float Spread;
    internal float Doppler;
    internal bool Cull = true;
    internal DistanceCurve Curve = new();
}
