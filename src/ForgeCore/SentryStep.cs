/*
 * Seven sentry step names, numbered from GearSpawnComplete = 0 to CleanUp = 6.
 */
namespace ForgeCore;

public enum SentryStep {
	GearSpawnComplete,
	PickUp,
	SyncedPickup,
	Despawn,
	Destroy,
	BackpackCleanup,
	CleanUp
}
