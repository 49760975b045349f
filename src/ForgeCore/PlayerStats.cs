/*
 * Collects delegates that change how a player walks, jumps, spends stamina and flinches, and feeds
 * them to Harmony hooks. Each registration method installs its hook on first use. It then swaps in
 * a copied array that is one element longer, so a loop already walking the old array is left
 * untouched. The internal readers run the sources in registration order. The yes/no kinds stop at
 * the first true, the walk sources chain velocity through one another, and the jump sources
 * multiply. A source that throws is logged and skipped.
 */
using System;
using HarmonyLib;
using Player;
using UnityEngine;

namespace ForgeCore;

// Sources that adjust a player's walking, jumping, stamina and flinching, each
// registered once and asked in turn.
public static class PlayerStats
{
    private static Func<PlayerAgent, Vector3, Vector3>[] _walk = Array.Empty<Func<PlayerAgent, Vector3, Vector3>>();
    private static Func<bool>[] _unslowed = Array.Empty<Func<bool>>();
    private static Func<bool>[] _noFlinch = Array.Empty<Func<bool>>();
    private static Func<PlayerAgent, float>[] _jump = Array.Empty<Func<PlayerAgent, float>>();
    private static Func<PlayerAgent, bool>[] _noStamina = Array.Empty<Func<PlayerAgent, bool>>();

    public static void Walk(Func<PlayerAgent, Vector3, Vector3> velocity)
    {
        Patches.Ensure("PlayerStats.Walk", typeof(PlayerWalkHook));
        var next = new Func<PlayerAgent, Vector3, Vector3>[_walk.Length + 1];
        Array.Copy(_walk, next, _walk.Length); next[^1] = velocity; _walk = next;
    }

    public static void CarryUnslowed(Func<bool> unslowed)
    {
        // Uses the same key and hook type as Walk, because the walk hook's prefix is what reads
        // these sources.
        Patches.Ensure("PlayerStats.Walk", typeof(PlayerWalkHook));
        var next = new Func<bool>[_unslowed.Length + 1]; Array.Copy(_unslowed, next, _unslowed.Length); next[^1] = unslowed; _unslowed = next;
    }

    public static void Jump(Func<PlayerAgent, float> speed)
    {
        Patches.Ensure("PlayerStats.Jump", typeof(PlayerJumpHook)); Patches.Ensure("PlayerStats.Rise", typeof(PlayerRiseHook));
        var next = new Func<PlayerAgent, float>[_jump.Length + 1]; Array.Copy(_jump, next, _jump.Length); next[^1] = speed; _jump = next;
    }

    public static void NoStamina(Func<PlayerAgent, bool> free)
    {
        Patches.Ensure("PlayerStats.Stamina", typeof(PlayerStaminaHook));
        var next = new Func<PlayerAgent, bool>[_noStamina.Length + 1]; Array.Copy(_noStamina, next, _noStamina.Length); next[^1] = free; _noStamina = next;
    }

    public static void NoFlinch(Func<bool> calm)
    {
        Patches.Ensure("PlayerStats.Flinch", typeof(PlayerFlinchHook));
        var next = new Func<bool>[_noFlinch.Length + 1]; Array.Copy(_noFlinch, next, _noFlinch.Length); next[^1] = calm; _noFlinch = next;
    }

    internal static bool Unslowed() => AnyOf(_unslowed);
    internal static bool Calm() => AnyOf(_noFlinch);
    internal static bool StaminaFree(PlayerAgent owner) { foreach (var source in _noStamina) { try { if (source(owner)) return true; } catch (Exception e) { Failed("stamina", e); } } return false; }
    /// <summary>
    /// Each source gets the previous one's output; a source that throws leaves the velocity as it
    /// was for the next one.
    /// </summary>
    internal static Vector3 Walked(PlayerAgent owner, Vector3 velocity) { foreach (var source in _walk) { try { velocity = source(owner, velocity); } catch (Exception e) { Failed("walk", e); } } return velocity; }
    /// <summary>
    /// Starts at 1, so having no sources leaves jump speed unchanged; factors of 1.5 and 0.5 give
    /// 0.75.
    /// </summary>
    internal static float JumpSpeed(PlayerAgent owner) { float factor = 1f; foreach (var source in _jump) { try { factor *= source(owner); } catch (Exception e) { Failed("jump", e); } } return factor; }

    /// <summary>
    /// An empty list, or one where every source throws, gives false.
    /// </summary>
    private static bool AnyOf(Func<bool>[] sources) { foreach (var source in sources) { try { if (source()) return true; } catch (Exception e) { Failed("player stat", e); } } return false; }
    /// <summary>
    /// Every kind of failure uses the same ErrorOnce key.
    /// </summary>
    private static void Failed(string what, Exception error) => ForgeCore.Plugin.Logger.ErrorOnce("core-source-failed", $"A {what} source failed: {error}");
}

[HarmonyPatch(typeof(PLOC_Base), nameof(PLOC_Base.GetHorizontalVelocityFromInput))]
internal static class PlayerWalkHook
{
    [HarmonyPrefix]
    private static void Before(PLOC_Base __instance)
    {
        if (!PlayerStats.Unslowed()) return;
        // Only raises the multiplier: 0.6 becomes 1, while a boost such as 1.2 is kept.
        PlayerAgent? owner = __instance.m_owner;
        // Lift any slowdown on the local player's move speed before the velocity is worked out.
        if (owner != null && owner.IsLocallyOwned && owner.moveSpeedMult < 1f) owner.moveSpeedMult = 1f;
    }

    [HarmonyPostfix]
    private static void After(PLOC_Base __instance, ref Vector3 __result)
    {
        PlayerAgent? owner = __instance.m_owner;
        // Other players' velocities pass through untouched; for the local player, the walk sources
        // reshape the game's result.
        if (owner != null && owner.IsLocallyOwned) __result = PlayerStats.Walked(owner, __result);
    }
}
