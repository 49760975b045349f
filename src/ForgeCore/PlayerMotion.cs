/*
 * Eighteen byte-backed motion states, numbered from Stand = 0 to StandStill = 17.
 */
namespace ForgeCore;

public enum PlayerMotion : byte {
	Stand, Crouch, Run, Jump,
	Fall, Land, Stunned, Downed,
	ClimbLadder, OnTerminal, Melee, Empty,
	GrabbedByTrap, GrabbedByTank, Testing, InElevator,
	GrabbedByPouncer, StandStill
}
