/*
 * Sends and receives named messages as typed unmanaged values or raw bytes, addressed by ulong
 * peer ids.
 */
namespace ForgeCore;

internal interface INetTransport {
	/// <summary>
	/// The unmanaged constraint admits only structs without managed references.
	/// </summary>
	void Register<T>(string name, Action<ulong, T> receive)
		where T : unmanaged;

	void RegisterBytes(string name, Action<ulong, byte[]> receive);

	void Send<T>(string name, T message, ulong to,
		NetDelivery delivery) where T : unmanaged;

	void SendBytes(string name, byte[] data, ulong to,
		NetDelivery delivery);

	ulong Local { get; }
	ulong Host { get; }
	int Others(ulong[] into);
	bool IsHuman(ulong lookup);
}
