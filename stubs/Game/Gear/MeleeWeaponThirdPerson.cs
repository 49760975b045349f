// Stand-in for the game's MeleeWeaponThirdPerson, written from ForgeCore's callers.

namespace Gear;

/// <summary>A replicated player's melee weapon.</summary>
public class MeleeWeaponThirdPerson : ItemEquippable
{
    public MeleeWeaponThirdPerson(nint pointer) : base(pointer)
    {
    }

    public MeleeWeaponThirdPerson() : base(0)
    {
    }

    public void ReceiveClassItemSync(PlayerInventoryBase.pSimpleItemSyncData data)
    {
    }
}
