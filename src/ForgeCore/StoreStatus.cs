/*
 * Store read result whose zero default is Missing, not Read.
 */
namespace ForgeCore;

public enum StoreStatus {
	Missing,
	Read,
	Corrupt
}
