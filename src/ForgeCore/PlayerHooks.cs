using GameData;
using HarmonyLib;
using Player;

namespace ForgeCore;

// Keeps the local player from being slowed, and changes where the local player's walk goes.
[HarmonyPatch(typeof(PLOC_Base), "GetHorizontalVelocityFromInput")]
internal static class PlayerWalkHook
{
    [HarmonyPrefix]
    private static void Before(PLOC_Base __instance)
    {
        // The multiplier is raised before the velocity is worked out, so this call already uses
        // it.
        if (!PlayerStats.Unslowed())
        {
            return;
        }
        var owner = __instance.m_owner;
        // Only a slowing multiplier is raised to 1. Faster multipliers are left alone.
        if (owner != null && owner.IsLocallyOwned && owner.moveSpeedMult < 1f)
        {
            owner.moveSpeedMult = 1f;
        }
    }

    [HarmonyPostfix]
    private static void After(PLOC_Base __instance, ref UnityEngine.Vector3 __result)
    {
        if (!PlayerStats.Walking)
        {
            return;
        }
        var owner = __instance.m_owner;
        if (owner != null && owner.IsLocallyOwned)
        {
            // Only the local player's walk is changed.
            __result = PlayerStats.Walked(owner, __result);
        }
    }
}

// Scales the highest rising speed of a jump while the player goes up, and puts it back after.
[HarmonyPatch(typeof(PLOC_Base), "UpdateVerticalVelocityInAir")]
internal static class PlayerRiseHook
{
    [HarmonyPrefix]
    private static void Before(PLOC_Base __instance, out float __state)
    {
        // A state of 0 tells the postfix that nothing was changed, so nothing is put back.
        __state = 0f;
        if (!PlayerStats.Jumping)
        {
            return;
        }
        var owner = __instance.m_owner;
        var scale = PlayerStats.JumpSpeed(owner);
        // Only while rising. Falling speed is left unscaled.
        if (scale == 1f || owner.Locomotion == null || owner.Locomotion.VerticalVelocity.y <= 0f)
        {
            return;
        }
        var data = owner.PlayerData;
        if (data is null)
        {
            return;
        }
        // Example: a max of 5 scaled by 1.5 reads 7.5 during the call, and the postfix puts back
        // 5. Without that, the data block would keep the scaled value.
        __state = data.jumpVerticalVelocityMax;
        data.jumpVerticalVelocityMax = __state * scale;
    }

    [HarmonyPostfix]
    private static void After(PLOC_Base __instance, float __state)
    {
        if (__state <= 0f)
        {
            return;
        }
        PlayerDataBlock data = __instance.m_owner?.PlayerData;
        if (data is not null)
        {
            data.jumpVerticalVelocityMax = __state;
        }
    }
}

// Scales the first speed of a jump for its start, and puts it back after.
[HarmonyPatch(typeof(PLOC_Jump), "Enter")]
internal static class PlayerJumpHook
{
    [HarmonyPrefix]
    private static void Before(PLOC_Jump __instance, out float __state)
    {
        __state = 0f;
        if (!PlayerStats.Jumping)
        {
            return;
        }
        var owner = __instance.m_owner;
        var scale = PlayerStats.JumpSpeed(owner);
        if (scale == 1f)
        {
            return;
        }
        var data = owner.PlayerData;
        if (data is null)
        {
            return;
        }
        // The postfix puts this back, so the scale applies only to this jump's start.
        __state = data.jumpVelInitial;
        data.jumpVelInitial = __state * scale;
    }

    [HarmonyPostfix]
    private static void After(PLOC_Jump __instance, float __state)
    {
        if (__state <= 0f)
        {
            return;
        }
        PlayerDataBlock data = __instance.m_owner?.PlayerData;
        if (data is not null)
        {
            data.jumpVelInitial = __state;
        }
    }
}

// Stamina is not used while it is free for the player.
[HarmonyPatch(typeof(PlayerStamina), "UseStamina")]
internal static class PlayerStaminaHook
{
    [HarmonyPrefix]
    private static bool Before(PlayerStamina __instance)
    {
        // Returning false skips UseStamina, so no stamina is spent.
        return !PlayerStats.StaminaFree(__instance.m_owner);
    }
}

// The local player does not flinch from hits while calm.
[HarmonyPatch(typeof(Dam_PlayerDamageLocal), "Hitreact")]
internal static class PlayerFlinchHook
{
    [HarmonyPrefix]
    private static bool Before()
    {
        // Returning false skips the hit reaction entirely.
        return !PlayerStats.Calm();
    }
}
