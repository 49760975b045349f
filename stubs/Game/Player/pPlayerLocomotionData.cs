// Stand-in for the game's pPlayerLocomotionData, written from ForgeCore's callers.

namespace Player;

/// <summary>A player body's synced movement.</summary>
public struct pPlayerLocomotionData
{
    public LowResVector3_Normalized LookDir;
}
