/*
 * Three interaction choices: camera ray, sphere check or ladder.
 */
namespace ForgeCore;

public enum InteractionSwitch {
	CameraRay,
	SphereCheck,
	Ladder
}
