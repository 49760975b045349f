// Stand-in for the game's SNet_Events, written from ForgeCore's callers: the session's events, which the game stand-in
// or a test raises by invoking them.
namespace SNetwork;

public static class SNet_Events
{
    public static Il2CppSystem.Action OnMasterChanged;
    public static Il2CppSystem.Action OnResetSessionEvent;
    public static Il2CppSystem.Action OnPlayerJoin;
    public static Il2CppSystem.Action OnPlayerLeave;
}
