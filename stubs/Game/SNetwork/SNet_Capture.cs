// Stand-in for the game's SNet_Capture, written from ForgeCore's callers.
namespace SNetwork;

/// <summary>The game's checkpoint capture: whether it is recalling one now.</summary>
public class SNet_Capture : Il2CppSystem.Object
{
    public SNet_Capture(nint pointer) : base(pointer) { }
    public SNet_Capture() : base(0) { }

    public bool IsRecalling;
}
