namespace ForgeVisual;

/// <summary>Where a sight lens template stands: waiting for its shard, read, or failed.</summary>
public enum SightLensState
{
    Pending,
    Ready,
    Failed,
}
