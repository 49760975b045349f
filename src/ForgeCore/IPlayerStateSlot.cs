/*
 * Slot interface with Forget for one player and ForgetOthers, plus a byte-backed PeerState enum.
 */
namespace ForgeCore;

internal interface IPlayerStateSlot {
	void Forget(ulong player);
	void ForgetOthers();
}

public enum PeerState : byte {
	Unknown,
	Compatible,
	Refused
}
