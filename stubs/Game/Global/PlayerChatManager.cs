// Stand-in for the game's PlayerChatManager, written from ForgeCore's callers.
using SNetwork;

public class PlayerChatManager : UnityEngine.MonoBehaviour
{
    public PlayerChatManager(nint pointer) : base(pointer) { }
    public PlayerChatManager() : base(0) { }

    public static PlayerChatManager Current { get; set; }

    /// <summary>Whether the chat input is open.</summary>
    public static bool InChatMode { get; set; }

    /// <summary>Who is speaking on voice chat, or null.</summary>
    public SNet_Player CurrentSNetSpeaker { get; set; }

    public static void PostChatMessageLocaly(SNet_Player fromPlayer, string message, SNet_Player toPlayer)
    {
    }
}
