// Stand-in for the game's MeleeWeaponDamageData, written from ForgeCore's callers.
namespace Gear;

/// <summary>What a melee hit struck.</summary>
public class MeleeWeaponDamageData : Il2CppSystem.Object
{
    public MeleeWeaponDamageData(nint pointer) : base(pointer) { }
    public MeleeWeaponDamageData() : base(0) { }
}
