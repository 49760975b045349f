/*
 * Spawn refusal reasons; None is zero, so a default value means no refusal.
 */
namespace ForgeCore;

public enum SpawnRefusal {
	None,
	EnemyTypeMissing,
	ArenaMissing
}
