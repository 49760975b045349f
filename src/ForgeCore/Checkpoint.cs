namespace ForgeCore;

/// <summary>Whether the game's checkpoint has finished reloading: a recall is not under way and the frame the last reload was noted on has passed.</summary>
public static class Checkpoint
{
    /// <summary>
    /// -1 makes Settled true from frame 0 when no reload has been noted.
    /// </summary>
    private static int _reloadedFrame = -1;

    /// <summary>A recall is under way: the game's checkpoint state says it is reloading, or the network capture is recalling.</summary>
    public static bool Recalling
        => CheckpointManager.Current?.m_stateReplicator is { } replicator && replicator.State.isReloadingCheckpoint
        || SNetwork.SNet.Capture?.IsRecalling == true;

    /// <summary>True once the frame a reload was noted on has passed and no recall is under way.</summary>
    public static bool Settled => UnityEngine.Time.frameCount > _reloadedFrame && !Recalling;

    internal static void NoteReloaded()
    {
        _reloadedFrame = UnityEngine.Time.frameCount;
        GameEvents.NoteCheckpointReloaded();
    }
}
