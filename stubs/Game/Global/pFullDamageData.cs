// Stand-in for the game's pFullDamageData, written from ForgeCore's callers.

/// <summary>A damage message as it comes over the network.</summary>
public struct pFullDamageData
{
    public UFloat16 damage;

    public Agents.pAgent source;

    public UnityEngine.Vector3 position;

    public UnityEngine.Vector3 direction;

    public int limbID;

    public uint gearCategoryId;
}
