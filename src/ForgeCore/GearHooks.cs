/*
 * Attaches Harmony prefix, postfix and finalizer patches to gear, reload, backpack, sentry and
 * throwable methods, and forwards each call to the matching GameHooks channel through RunBefore,
 * RunAfter and, on an exception, RunFaulted. Prefixes run at Priority.First and postfixes and
 * finalizers at Priority.Last, so these observers bracket other patches on the same methods. Only
 * the BulletHit and SetDeployed prefixes can stop the native body, through the Skip calls on
 * BulletHitCall and BackpackDeploy. Each finalizer returns the exception it received, so a native
 * failure still propagates after being reported.
 */
using System;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace ForgeCore;

/// <summary>
/// The before-phase rulings game code consults. Set Skipped to have the hook return
/// before <c>BulletHit</c> runs; the ruling rides to the after-phase, which still
/// gets the chance to log and restore state. Stack-pooled; read within the invocation.
/// </summary>
public sealed class BulletHitCall
{
    /// <summary>
    /// Copies of the BulletHit arguments, written by the prefix on every call before the
    /// before-phase runs. Consumers can read them, but only this assembly can set them.
    /// </summary>
    public Weapon.WeaponHitData Data { get; internal set; }
    public bool DoDamage { get; internal set; }
    public float AdditionalDistance { get; internal set; }
    public uint DamageSearchId { get; internal set; }
    public bool AllowDirectionalBonus { get; internal set; }

    /// <summary>
    /// Set only through Skip and cleared only by Reset, so a pooled instance does not carry a skip
    /// into a later shot.
    /// </summary>
    public bool Skipped { get; private set; }
    /// <summary>
    /// Holds the value to return when skipped. After the native body runs, the postfix overwrites
    /// it with the real return value before the after-phase.
    /// </summary>
    public bool Result { get; internal set; }

    /// <summary>
    /// Example: Skip(true) makes the prefix return false to Harmony, so BulletHit is not run and
    /// its caller receives true.
    /// </summary>
    public void Skip(bool result = false)
    {
        Skipped = true;
        Result = result;
    }

    /// <summary>
    /// Clears only the skip ruling and the hit-data reference. The other argument copies stay stale
    /// until the next prefix overwrites them.
    /// </summary>
    internal void Reset()
    {
        Skipped = false;
        Result = false;
        Data = null;
    }
}

// Both the raycast (HandleHits, fire-gated) and the non-raycast (Fire) paths finish
// through BulletHit — the complete, sole definitive shot stage.
[HarmonyPatch(typeof(global::Gear.BulletWeapon), nameof(global::Gear.BulletWeapon.BulletHit))]
internal static class BulletHitHook
{
    /// <summary>
    /// A stack rather than one shared instance. A call object stays out of the pool until its
    /// invocation ends, so a nested BulletHit during the before-phase gets its own object.
    /// </summary>
    private static readonly System.Collections.Generic.Stack<BulletHitCall> Pool = new();

    private static void Release(BulletHitCall call)
    {
        call.Reset();
        Pool.Push(call);
    }

    /// <summary>
    /// The before-phase can change only the skip ruling, because the argument properties have
    /// internal setters. The native call receives the original arguments.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static bool Before(
        Weapon.WeaponHitData weaponRayData,
        bool doDamage,
        float additionalDis,
        uint damageSearchID,
        bool allowDirectionalBonus,
        ref bool __result,
        out BulletHitCall __state)
    {
        // Harmony passes this out value to the postfix and finalizer of the same invocation as
        // __state.
        var call = __state = Pool.Count > 0 ? Pool.Pop() : new BulletHitCall();
        call.Data = weaponRayData;
        call.DoDamage = doDamage;
        call.AdditionalDistance = additionalDis;
        call.DamageSearchId = damageSearchID;
        call.AllowDirectionalBonus = allowDirectionalBonus;

        GameHooks.BulletHit.RunBefore(call);

        // Returning true lets the native BulletHit run. Returning false skips it, and Harmony uses
        // __result as its return value.
        if (!call.Skipped)
            return true;
        __result = call.Result;
        return false;
    }

    /// <summary>
    /// Does not run when the native body throws, which leaves the release to Faulted.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void After(BulletHitCall __state, bool __result, bool __runOriginal)
    {
        // The result rides to the after-phase unconditionally, not only on a throw.
        __state.Result = __result;
        // __runOriginal is false when a prefix skipped the body, so the after-phase can tell a
        // skipped shot from a delivered one.
        GameHooks.BulletHit.RunAfter(__state, __runOriginal);
        Release(__state);
    }

    /// <summary>
    /// Harmony runs finalizers on every invocation, so the null check limits RunFaulted and the
    /// release to calls that threw. Returning the exception unchanged rethrows it to the game.
    /// </summary>
    [HarmonyFinalizer]
    [HarmonyPriority(Priority.Last)]
    private static Exception Faulted(Exception __exception, BulletHitCall __state)
    {
        if (__exception != null)
        {
            GameHooks.BulletHit.RunFaulted(__state, __exception);
            Release(__state);
        }
        return __exception;
    }
}

// Every routed arm enters OnWield.
[HarmonyPatch(typeof(global::Gear.BulletWeapon), nameof(global::Gear.BulletWeapon.OnWield))]
internal static class BulletWeaponWieldedHook
{
    /// <summary>
    /// Void prefix: observers can act before OnWield but cannot stop it.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Before(global::Gear.BulletWeapon __instance)
        => GameHooks.BulletWeaponWielded.RunBefore(__instance);

    /// <summary>
    /// No prefix in this class skips, so __runOriginal is false only when another patch's prefix
    /// suppressed OnWield.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void After(global::Gear.BulletWeapon __instance, bool __runOriginal)
        => GameHooks.BulletWeaponWielded.RunAfter(__instance, __runOriginal);

    [HarmonyFinalizer]
    [HarmonyPriority(Priority.Last)]
    private static Exception Faulted(Exception __exception, global::Gear.BulletWeapon __instance)
    {
        if (__exception != null)
            GameHooks.BulletWeaponWielded.RunFaulted(__instance, __exception);
        return __exception;
    }
}

/// <summary>
/// Passes the instance and the requested visibility as one tuple, rebuilt the same way in each
/// phase from the method's own arguments.
/// </summary>
[HarmonyPatch(typeof(global::Gear.BulletWeapon), nameof(global::Gear.BulletWeapon.SetMagazineVisibile))]
internal static class MagazineVisibilityHook
{
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Before(global::Gear.BulletWeapon __instance, bool value)
        => GameHooks.MagazineVisibility.RunBefore((__instance, value));

    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void After(global::Gear.BulletWeapon __instance, bool value, bool __runOriginal)
        => GameHooks.MagazineVisibility.RunAfter((__instance, value), __runOriginal);

    [HarmonyFinalizer]
    [HarmonyPriority(Priority.Last)]
    private static Exception Faulted(Exception __exception, global::Gear.BulletWeapon __instance, bool value)
    {
        if (__exception != null)
            GameHooks.MagazineVisibility.RunFaulted((__instance, value), __exception);
        return __exception;
    }
}

/// <summary>
/// Patches the BulletWeapon declaration of OnUnWield, separate from the ItemEquippable one patched
/// by ItemUnwieldedHook, so each reports through its own channel.
/// </summary>
[HarmonyPatch(typeof(global::Gear.BulletWeapon), nameof(global::Gear.BulletWeapon.OnUnWield))]
internal static class BulletWeaponUnwieldedHook
{
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Before(global::Gear.BulletWeapon __instance)
        => GameHooks.BulletWeaponUnwielded.RunBefore(__instance);

    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void After(global::Gear.BulletWeapon __instance, bool __runOriginal)
        => GameHooks.BulletWeaponUnwielded.RunAfter(__instance, __runOriginal);

    [HarmonyFinalizer]
    [HarmonyPriority(Priority.Last)]
    private static Exception Faulted(Exception __exception, global::Gear.BulletWeapon __instance)
    {
        if (__exception != null)
            GameHooks.BulletWeaponUnwielded.RunFaulted(__instance, __exception);
        return __exception;
    }
}

// Click edges: unrelated to GearFired, which fires only on a delivered shot.
// These are narrow invocation points; presentation remains owned by the weapon
// and gear consumers.
[HarmonyPatch(typeof(global::Gear.BWA_Auto), nameof(global::Gear.BWA_Auto.OnFireShotEmptyClip))]
internal static class AutoDryFiredHook
{
    /// <summary>
    /// Auto and semi dry fires use separate channels because each hook patches its own class's
    /// OnFireShotEmptyClip.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Before(global::Gear.BWA_Auto __instance) => GameHooks.AutoDryFired.RunBefore(__instance);

    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void After(global::Gear.BWA_Auto __instance, bool __runOriginal)
        => GameHooks.AutoDryFired.RunAfter(__instance, __runOriginal);

    [HarmonyFinalizer]
    [HarmonyPriority(Priority.Last)]
    private static Exception Faulted(Exception __exception, global::Gear.BWA_Auto __instance)
    {
        if (__exception != null)
            GameHooks.AutoDryFired.RunFaulted(__instance, __exception);
        return __exception;
    }
}

[HarmonyPatch(typeof(global::Gear.BWA_Semi), nameof(global::Gear.BWA_Semi.OnFireShotEmptyClip))]
internal static class SemiDryFiredHook
{
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Before(global::Gear.BWA_Semi __instance) => GameHooks.SemiDryFired.RunBefore(__instance);

    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void After(global::Gear.BWA_Semi __instance, bool __runOriginal)
        => GameHooks.SemiDryFired.RunAfter(__instance, __runOriginal);

    [HarmonyFinalizer]
    [HarmonyPriority(Priority.Last)]
    private static Exception Faulted(Exception __exception, global::Gear.BWA_Semi __instance)
    {
        if (__exception != null)
            GameHooks.SemiDryFired.RunFaulted(__instance, __exception);
        return __exception;
    }
}

// Every delivered/offline gear presentation assembles its parts here, after child
// activation — the all-variants render point for per-weapon visual work.
[HarmonyPatch(typeof(global::Gear.GearPartHolder), nameof(global::Gear.GearPartHolder.OnAllPartsSpawned))]
internal static class GearPartsSpawnedHook
{
    /// <summary>
    /// RunAfter sees the holder after the native body and any lower-priority postfixes have
    /// finished.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Before(global::Gear.GearPartHolder __instance)
        => GameHooks.GearPartsSpawned.RunBefore(__instance);

    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void After(global::Gear.GearPartHolder __instance, bool __runOriginal)
        => GameHooks.GearPartsSpawned.RunAfter(__instance, __runOriginal);

    [HarmonyFinalizer]
    [HarmonyPriority(Priority.Last)]
    private static Exception Faulted(Exception __exception, global::Gear.GearPartHolder __instance)
    {
        if (__exception != null)
            GameHooks.GearPartsSpawned.RunFaulted(__instance, __exception);
        return __exception;
    }
}

// OnGearSpawnComplete is the one seam that covers offline establish, the remote
// add path, and late join. We observe item readiness here; downstream class-specific
// presentation consumers remain outside core.
[HarmonyPatch(typeof(ItemEquippable), nameof(ItemEquippable.OnGearSpawnComplete))]
internal static class GearSpawnCompletedHook
{
    /// <summary>
    /// Fires for each ItemEquippable whose base OnGearSpawnComplete is called. The
    /// BulletWeaponSynced override is observed through its own hook further down.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Before(ItemEquippable __instance)
        => GameHooks.GearSpawnCompleted.RunBefore(__instance);

    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void After(ItemEquippable __instance, bool __runOriginal)
        => GameHooks.GearSpawnCompleted.RunAfter(__instance, __runOriginal);

    [HarmonyFinalizer]
    [HarmonyPriority(Priority.Last)]
    private static Exception Faulted(Exception __exception, ItemEquippable __instance)
    {
        if (__exception != null)
            GameHooks.GearSpawnCompleted.RunFaulted(__instance, __exception);
        return __exception;
    }
}

// Every delivered gear presentation resolves a material pack by resource name after
// its archetype block.

[HarmonyPatch(typeof(global::Gear.ResourcePackFirstPerson), nameof(global::Gear.ResourcePackFirstPerson.ApplyPack))]
internal static class ResourcePackAppliedHook
{
    /// <summary>
    /// Each phase receives only the instance; ApplyPack's arguments are not captured.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Before(global::Gear.ResourcePackFirstPerson __instance)
        => GameHooks.ResourcePackApplied.RunBefore(__instance);

    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void After(global::Gear.ResourcePackFirstPerson __instance, bool __runOriginal)
        => GameHooks.ResourcePackApplied.RunAfter(__instance, __runOriginal);

    [HarmonyFinalizer]
    [HarmonyPriority(Priority.Last)]
    private static Exception Faulted(Exception __exception, global::Gear.ResourcePackFirstPerson __instance)
    {
        if (__exception != null)
            GameHooks.ResourcePackApplied.RunFaulted(__instance, __exception);
        return __exception;
    }
}

// The base reload chain is the sole point all local, map/agent, network-owner,
// and synchronized-remote tactical reload modes reach.
[HarmonyPatch(typeof(ItemEquippable), nameof(ItemEquippable.TryTriggerReloadAnimationSequence))]
internal static class ReloadTriggeredHook
{
    /// <summary>
    /// The before-phase sees the item before the reload sequence is attempted. RunAfter's
    /// __runOriginal is true unless another patch's prefix skipped the attempt.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Before(ItemEquippable __instance)
        => GameHooks.ReloadTriggered.RunBefore(__instance);

    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void After(ItemEquippable __instance, bool __runOriginal)
        => GameHooks.ReloadTriggered.RunAfter(__instance, __runOriginal);

    [HarmonyFinalizer]
    [HarmonyPriority(Priority.Last)]
    private static Exception Faulted(Exception __exception, ItemEquippable __instance)
    {
        if (__exception != null)
            GameHooks.ReloadTriggered.RunFaulted(__instance, __exception);
        return __exception;
    }
}

// The same base-class callback every reload mode reaches when its animation ends.
// It runs after native reload state recovery, so refill reads the final grant.
[HarmonyPatch(typeof(ItemEquippable), "_TryTriggerReloadAnimationSequence_b__145_0")]
internal static class ReloadDoneHook
{
    /// <summary>
    /// The target is named by a literal string rather than nameof, so the name must match the
    /// game's method exactly for Harmony to find it.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Before(ItemEquippable __instance)
        => GameHooks.ReloadDone.RunBefore(__instance);

    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void After(ItemEquippable __instance, bool __runOriginal)
        => GameHooks.ReloadDone.RunAfter(__instance, __runOriginal);

    [HarmonyFinalizer]
    [HarmonyPriority(Priority.Last)]
    private static Exception Faulted(Exception __exception, ItemEquippable __instance)
    {
        if (__exception != null)
            GameHooks.ReloadDone.RunFaulted(__instance, __exception);
        return __exception;
    }
}

// The same native body is the local, master-to-client, and initial-state point
// where any deployable backpack item becomes or stops deployed.
public sealed class BackpackDeploy
{
    /// <summary>
    /// Built fresh for each SetDeployed call and not pooled, so a reference kept by a consumer
    /// keeps its values.
    /// </summary>
    public BackpackDeploy(Player.PlayerBackpack backpack, Player.InventorySlot slot, bool mode)
    {
        Backpack = backpack;
        Slot = slot;
        Mode = mode;
    }

    public Player.PlayerBackpack Backpack { get; }
    public Player.InventorySlot Slot { get; }
    public bool Mode { get; }
    /// <summary>
    /// Becomes true only through Skip and is never reset. The prefix reads it right after the
    /// before-phase to decide whether SetDeployed runs.
    /// </summary>
    public bool Skipped { get; private set; }

    public void Skip() => Skipped = true;
}

/// <summary>
/// The prefix returns a bool, so unlike the observe-only hooks here, a consumer can cancel the
/// deploy-state change.
/// </summary>
[HarmonyPatch(typeof(Player.PlayerBackpack), nameof(Player.PlayerBackpack.SetDeployed))]
internal static class BackpackDeployedHook
{
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static bool Before(
        Player.PlayerBackpack __instance,
        Player.InventorySlot slot,
        bool mode,
        out BackpackDeploy __state)
    {
        __state = new BackpackDeploy(__instance, slot, mode);
        GameHooks.BackpackDeployed.RunBefore(__state);
        // Example: a consumer that calls Skip during RunBefore makes this return false. The native
        // SetDeployed then does not run, and RunAfter gets __runOriginal false.
        return !__state.Skipped;
    }

    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void After(BackpackDeploy __state, bool __runOriginal)
        => GameHooks.BackpackDeployed.RunAfter(__state, __runOriginal);

    /// <summary>
    /// Receives the same BackpackDeploy as the prefix, so RunFaulted can see whether a consumer had
    /// asked to skip.
    /// </summary>
    [HarmonyFinalizer]
    [HarmonyPriority(Priority.Last)]
    private static Exception Faulted(Exception __exception, BackpackDeploy __state)
    {
        if (__exception != null)
            GameHooks.BackpackDeployed.RunFaulted(__state, __exception);
        return __exception;
    }
}

// OnSpawn fires once per spawned sentry — initial (spawnData != null) and
// adopted (null); the spawn data rides along with the instance.
[HarmonyPatch(typeof(SentryGunInstance), nameof(SentryGunInstance.OnSpawn))]
internal static class SentrySpawnedHook
{
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Before(
        SentryGunInstance __instance,
        pGearSpawnData spawnData,
        out (SentryGunInstance Instance, pGearSpawnData SpawnData) __state)
    {
        // The tuple built here is the one the postfix and finalizer receive, so all three phases
        // see the same instance and spawn data.
        __state = new(__instance, spawnData);
        GameHooks.SentrySpawned.RunBefore(__state);
    }

    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void After(
        (SentryGunInstance Instance, pGearSpawnData SpawnData) __state,
        bool __runOriginal)
        => GameHooks.SentrySpawned.RunAfter(__state, __runOriginal);

    [HarmonyFinalizer]
    [HarmonyPriority(Priority.Last)]
    private static Exception Faulted(
        Exception __exception,
        (SentryGunInstance Instance, pGearSpawnData SpawnData) __state)
    {
        if (__exception != null)
            GameHooks.SentrySpawned.RunFaulted(__state, __exception);
        return __exception;
    }
}

/// <summary>
/// Observe-only hook on the ItemEquippable declaration of OnUnWield.
/// </summary>
[HarmonyPatch(typeof(ItemEquippable), nameof(ItemEquippable.OnUnWield))]
internal static class ItemUnwieldedHook
{
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Before(ItemEquippable __instance)
        => GameHooks.ItemUnwielded.RunBefore(__instance);

    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void After(ItemEquippable __instance, bool __runOriginal)
        => GameHooks.ItemUnwielded.RunAfter(__instance, __runOriginal);

    [HarmonyFinalizer]
    [HarmonyPriority(Priority.Last)]
    private static Exception Faulted(Exception __exception, ItemEquippable __instance)
    {
        if (__exception != null)
            GameHooks.ItemUnwielded.RunFaulted(__instance, __exception);
        return __exception;
    }
}

// BulletWeaponSynced locally accepts delayed/buffered remote gear whose base weapon is
// already valid. The base ItemEquippable barrier stays false, so observe the lifecycle
// callback directly rather than running its native body a second time.
[HarmonyPatch(typeof(global::Gear.BulletWeaponSynced), nameof(global::Gear.BulletWeaponSynced.OnGearSpawnComplete))]
internal static class SyncedGearSpawnCompletedHook
{
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Before(global::Gear.BulletWeaponSynced __instance)
        => GameHooks.SyncedGearSpawnCompleted.RunBefore(__instance);

    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void After(global::Gear.BulletWeaponSynced __instance, bool __runOriginal)
        => GameHooks.SyncedGearSpawnCompleted.RunAfter(__instance, __runOriginal);

    [HarmonyFinalizer]
    [HarmonyPriority(Priority.Last)]
    private static Exception Faulted(Exception __exception, global::Gear.BulletWeaponSynced __instance)
    {
        if (__exception != null)
            GameHooks.SyncedGearSpawnCompleted.RunFaulted(__instance, __exception);
        return __exception;
    }
}

[HarmonyPatch(typeof(ItemEquippable), nameof(ItemEquippable.SetAttachedFlashlightEnabled))]
internal static class FlashlightSetHook
{
    /// <summary>
    /// __0 binds the method's first argument by position, so the hook does not depend on that
    /// parameter's name. It is paired with the instance in each phase.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Before(ItemEquippable __instance, bool __0)
        => GameHooks.FlashlightSet.RunBefore((__instance, __0));

    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void After(ItemEquippable __instance, bool __0, bool __runOriginal)
        => GameHooks.FlashlightSet.RunAfter((__instance, __0), __runOriginal);

    [HarmonyFinalizer]
    [HarmonyPriority(Priority.Last)]
    private static Exception Faulted(Exception __exception, ItemEquippable __instance, bool __0)
    {
        if (__exception != null)
            GameHooks.FlashlightSet.RunFaulted((__instance, __0), __exception);
        return __exception;
    }
}

// FireBurst is the first Cluster Burst edge before its finite barrel loop starts.
[HarmonyPatch(typeof(GlueGun), nameof(GlueGun.FireBurst))]
internal static class GlueBurstFiredHook
{
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Before(GlueGun __instance) => GameHooks.GlueBurstFired.RunBefore(__instance);

    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void After(GlueGun __instance, bool __runOriginal)
        => GameHooks.GlueBurstFired.RunAfter(__instance, __runOriginal);

    [HarmonyFinalizer]
    [HarmonyPriority(Priority.Last)]
    private static Exception Faulted(Exception __exception, GlueGun __instance)
    {
        if (__exception != null)
            GameHooks.GlueBurstFired.RunFaulted(__instance, __exception);
        return __exception;
    }
}

// Throw is the release edge.
[HarmonyPatch(typeof(ThrowingWeapon), nameof(ThrowingWeapon.Throw), new[] { typeof(float) })]
internal static class ThrowableThrownHook
{
    // The typeof(float) argument list selects the Throw overload that takes one float; only that
    // overload is patched.
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Before(ThrowingWeapon __instance) => GameHooks.ThrowableThrown.RunBefore(__instance);

    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void After(ThrowingWeapon __instance, bool __runOriginal)
        => GameHooks.ThrowableThrown.RunAfter(__instance, __runOriginal);

    // Same rethrow contract as the other finalizers: the throwable's failure is reported, then
    // propagated unchanged.
    [HarmonyFinalizer]
    [HarmonyPriority(Priority.Last)]
    private static Exception Faulted(Exception __exception, ThrowingWeapon __instance)
    {
        if (__exception != null)
            GameHooks.ThrowableThrown.RunFaulted(__instance, __exception);
        return __exception;
    }
}
