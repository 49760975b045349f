using HarmonyLib;
using UnityEngine;

namespace ForgeAudio;

/// <summary>An enemy's body sounds go through its sound player: a claimed one plays the claim's
/// sound instead of the game's.</summary>
[HarmonyPatch]
[LazyHook(HookGroup.Body)]
static class BodySoundHooks
{
    [HarmonyPatch(typeof(CellSoundPlayer), nameof(CellSoundPlayer.Post), typeof(uint), typeof(Vector3))]
    [HarmonyPrefix]
    static bool At(CellSoundPlayer __instance, uint __0, Vector3 __1, ref uint __result)
    {
        if (!BodySounds.Posted(__instance.Pointer, __0, __1)) return true;
        // A zero result plus false skips the game's own Post.
        __result = 0;
        return false;
    }
}
