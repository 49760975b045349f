// Stand-in for the game's SNet_PlayerSlotManager, written from ForgeCore's callers.
namespace SNetwork;

/// <summary>The lobby's character slots: who sits in each and what each allows.</summary>
public class SNet_PlayerSlotManager : Il2CppSystem.Object
{
    /// <summary>ForgeCore casts 1 for a closed slot and 3 for a bot's.</summary>
    public enum SlotPermission { Client, Closed, Mimic, ForcedBot }

    public SNet_PlayerSlotManager(nint pointer) : base(pointer) { }
    public SNet_PlayerSlotManager() : base(0) { }

    /// <summary>The player in each slot (null for an empty one).</summary>
    public SNet_Player[] PlayerSlots = new SNet_Player[4];

    /// <summary>What each slot allows.</summary>
    public SlotPermission[] Permissions = new SlotPermission[4];

    public SNet_Player GetPlayerInSlot(int slot) => PlayerSlots[slot];

    public SlotPermission GetSlotPermission(int slot) => Permissions[slot];

    public bool SetSlotPermission(int slot, SlotPermission permission)
    {
        Permissions[slot] = permission;
        return true;
    }
}
