/*
 * Warp refusal reasons with None as the default, plus a Synced or Local warp mode.
 */
namespace ForgeCore;

public enum WarpRefusal {
	None,
	NoAgent,
	NotHost,
	NotLocal,
	NotAlive,
	State,
	Dimension,
	Faulted
}

public enum WarpMode { Synced, Local }
