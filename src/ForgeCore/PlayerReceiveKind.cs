/*
 * Six kinds a player can receive, numbered from Bullet = 0 to Fall = 5.
 */
namespace ForgeCore;

public enum PlayerReceiveKind {
	Bullet,
	Melee,
	Explosion,
	TentacleAttack,
	ShooterProjectile,
	Fall
}
