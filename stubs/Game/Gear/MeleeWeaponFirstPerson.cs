// Stand-in for the game's MeleeWeaponFirstPerson, written from ForgeCore's callers.
using System.Runtime.CompilerServices;

namespace Gear;

/// <summary>A melee weapon, held in first person.</summary>
public class MeleeWeaponFirstPerson : ItemEquippable
{
    public MeleeWeaponFirstPerson(nint pointer) : base(pointer) { }
    public MeleeWeaponFirstPerson() : base(0) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoAttackDamage(MeleeWeaponDamageData data, bool isPush)
    {
    }
}
