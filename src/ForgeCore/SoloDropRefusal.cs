/*
 * Solo drop refusal reasons with None as the default, plus eight SoloDropState values starting at
 * Idle.
 */
namespace ForgeCore;

public enum SoloDropRefusal {
	None,
	RundownMissing,
	LevelMissing,
	NoBots
}

public enum SoloDropState {
	Idle,
	Menu,
	Lobby,
	Select,
	Ready,
	Requested,
	InLevel,
	Failed
}
