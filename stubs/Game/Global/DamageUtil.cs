// Stand-in for the game's DamageUtil, written from ForgeCore's callers.
using UnityEngine;

/// <summary>Area damage: every damage receiver within the radius takes the damage.</summary>
public static class DamageUtil
{
    public static void DoExplosionDamage(Vector3 position, float radius, float damage, int targetMask, int blockMask, bool addForce, float force)
        => Blast(position, radius, damage);

    public static void DoExplosionDamage_Capsule(Vector3 position, Vector3 offset, float radius, float minDamageRadius, float maxDamageRadius, float height, float damage, int targetMask, int blockMask, bool addForce, float force, Agents.Agent source, ExplosionDamageType type, uint sourceId)
        => Blast(position, radius, damage);

    private static void Blast(Vector3 position, float radius, float damage)
    {
        foreach (var receiver in UnityEngine.Object.FindObjectsOfType<Dam_SyncedDamageBase>())
        {
            if (receiver != null && Vector3.Distance(receiver.transform.position, position) <= radius)
                receiver.ExplosionDamage(damage, position, receiver.transform.position - position, 0u);
        }
    }

    public enum ExplosionDamageType
    {
    }
}
