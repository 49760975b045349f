/*
 * Wraps the Weapon.CastWeaponRay overload that takes a Transform, a ref WeaponHitData, a Vector3
 * and an int, and forwards entry, exit and faults to GameHooks.AlignedRay, but only while that
 * hook reports Active. The hit data is passed on by ref, so handlers can change it, and the exit
 * handler also gets the bool result by ref.
 */
using HarmonyLib;
using UnityEngine;
using GameAsset = UnityEngine.Object;

namespace ForgeCore;

[HarmonyPatch(typeof(Weapon), nameof(Weapon.CastWeaponRay), new[] { typeof(Transform), typeof(Weapon.WeaponHitData), typeof(Vector3), typeof(int) }, new[] { ArgumentType.Normal, ArgumentType.Ref, ArgumentType.Normal, ArgumentType.Normal })]
internal static class AlignedRayHook
{
    [HarmonyPrefix, HarmonyPriority(Priority.First)] private static void Before(Transform __0, ref Weapon.WeaponHitData __1, Vector3 __2) { if (GameHooks.AlignedRay.Active) GameHooks.AlignedRay.RunEnter(__0, ref __1, __2); }
    [HarmonyPostfix, HarmonyPriority(Priority.Last)] private static void After(Transform __0, ref Weapon.WeaponHitData __1, Vector3 __2, ref bool __result, bool __runOriginal) { if (GameHooks.AlignedRay.Active) GameHooks.AlignedRay.RunExit(__0, ref __1, __2, ref __result, __runOriginal); }
    // Active is checked again here, so an inactive hook receives no fault call. Returning the
    // exception unchanged lets it keep propagating.
    [HarmonyFinalizer, HarmonyPriority(Priority.Last)] private static Exception Faulted(Exception __exception) { if (__exception != null && GameHooks.AlignedRay.Active) GameHooks.AlignedRay.RunFaulted(); return __exception; }
}
