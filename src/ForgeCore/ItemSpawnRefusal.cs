/*
 * Item spawn reason codes, where None is zero and therefore the default.
 */
namespace ForgeCore;

public enum ItemSpawnRefusal {
	None,
	NotReady,
	ModeMissing,
	ResultUnavailable
}
