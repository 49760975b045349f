/*
 * Byte-sized delivery choice for INetTransport sends, with Reliable as the zero default and Lossy
 * as the alternative.
 */
namespace ForgeCore;

public enum NetDelivery : byte {
	Reliable,
	Lossy
}
