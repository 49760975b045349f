using HarmonyLib;

namespace ForgeAudio;

/// <summary>A weapon's dry fire: a claimed weapon tells its claim instead of playing the game's
/// click.</summary>
[HarmonyPatch]
[LazyHook(HookGroup.Weapon)]
static class WeaponActionHooks
{
    [HarmonyPatch(typeof(ItemEquippable), nameof(ItemEquippable.TriggerDryFire))]
    [HarmonyPrefix]
    static bool DryFire(ItemEquippable __instance) => !WeaponActions.Fire(__instance, WeaponAction.DryFire);
}
