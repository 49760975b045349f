// Stand-in for the game's SNet_Player, written from ForgeCore's callers: a player as a record.
namespace SNetwork;

/// <summary>One player of the session: its lookup (the platform's id), whether it is a bot or this
/// machine's own player, and the slot it holds.</summary>
public class SNet_Player : Il2CppSystem.Object
{
    public SNet_Player(nint pointer) : base(pointer) { }
    public SNet_Player() : base(0) { }

    public ulong Lookup;
    public string NickName = "";
    public bool IsBot;
    public bool IsLocal;
    public bool IsInSlot;
    public bool IsInSessionHub;
    /// <summary>Whether the player is ready in the lobby.</summary>
    public bool IsReady;
    /// <summary>Whether the player has an agent in the level.</summary>
    public bool HasPlayerAgent;

    /// <summary>The character slot the player holds; -1 for none.</summary>
    public int Slot = -1;

    public int PlayerSlotIndex() => Slot;

    /// <summary>The player's slot colour.</summary>
    public UnityEngine.Color PlayerColor = UnityEngine.Color.white;
}
