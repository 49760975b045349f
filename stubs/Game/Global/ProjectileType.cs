// Stand-in for the game's ProjectileType (global namespace), written from ForgeCore's callers: an index into the
// projectile manager's prefab table.
public enum ProjectileType
{
    TargetingSmall,
    TargetingMedium,
    TargetingLarge,
}
