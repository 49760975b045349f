using System;

namespace ForgeVisual;

// Passes every destroyed enemy limb, generic or custom, on to the outline.
internal static class OutlineLimbPatch
{
    internal static void Destroyed(Dam_EnemyDamageLimb __instance)
    {
        try
        {
            // A limb with no base passes a null owner on.
            Dam_EnemyDamageBase damage = __instance.m_base;
            OutlineDraw.LimbDestroyed(damage == null ? null : damage.Owner);
        }
        catch (Exception e)
        {
            // Logged once and swallowed so the game's hook keeps running.
            Plugin.Logger.ErrorOnce("visual-outline-limb-update-failed",
                $"Outline limb update failed: {e}");
        }
    }
}
