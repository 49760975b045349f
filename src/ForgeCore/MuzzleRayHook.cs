/*
 * Wraps the CastWeaponRay overload that has no Vector3 argument and forwards to
 * GameHooks.MuzzleRay while it is Active. The handlers share their signature with the aligned
 * overload, so a default Vector3 fills the slot this overload lacks.
 */
using HarmonyLib;
using UnityEngine;
using GameAsset = UnityEngine.Object;

namespace ForgeCore;

[HarmonyPatch(typeof(Weapon), nameof(Weapon.CastWeaponRay), new[] { typeof(Transform), typeof(Weapon.WeaponHitData), typeof(int) }, new[] { ArgumentType.Normal, ArgumentType.Ref, ArgumentType.Normal })]
internal static class MuzzleRayHook
{
    // The third argument is default(Vector3), a zero vector, because this overload carries no
    // vector to pass on.
    [HarmonyPrefix, HarmonyPriority(Priority.First)] private static void Before(Transform __0, ref Weapon.WeaponHitData __1) { if (GameHooks.MuzzleRay.Active) GameHooks.MuzzleRay.RunEnter(__0, ref __1, default); }
    [HarmonyPostfix, HarmonyPriority(Priority.Last)] private static void After(Transform __0, ref Weapon.WeaponHitData __1, ref bool __result, bool __runOriginal) { if (GameHooks.MuzzleRay.Active) GameHooks.MuzzleRay.RunExit(__0, ref __1, default, ref __result, __runOriginal); }
    [HarmonyFinalizer, HarmonyPriority(Priority.Last)] private static Exception Faulted(Exception __exception) { if (__exception != null && GameHooks.MuzzleRay.Active) GameHooks.MuzzleRay.RunFaulted(); return __exception; }
}
