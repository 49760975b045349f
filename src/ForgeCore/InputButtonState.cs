/*
 * Per-button struct holding a held flag, pending down and up flags, and int frame markers.
 */
namespace ForgeCore;

public struct InputButtonState {
	public bool Held;
	public bool DownPending;
	public bool UpPending;
	public int PressFrame;
	public int ReleaseFrame;
	public int DownQueryFrame;
	public int UpQueryFrame;
}
