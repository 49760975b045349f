// Stand-in for the game's LowResVector3_Normalized, written from ForgeCore's callers.

/// <summary>A direction packed small for the network.</summary>
public struct LowResVector3_Normalized
{
    public UnityEngine.Vector3 Value;
}
