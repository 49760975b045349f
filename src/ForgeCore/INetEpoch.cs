/*
 * Exposes an unsigned 64-bit epoch value that implementers can both read and set.
 */
namespace ForgeCore;

public interface INetEpoch {
	ulong Epoch { get; set; }
}
