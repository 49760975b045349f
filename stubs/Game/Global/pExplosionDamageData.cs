// Stand-in for the game's pExplosionDamageData, written from ForgeCore's callers.

/// <summary>A damage message as it comes over the network.</summary>
public struct pExplosionDamageData
{
    public UFloat16 damage;

    public UnityEngine.Vector3 position;
}
