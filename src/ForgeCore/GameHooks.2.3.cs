/*
 * Intercepts a set of game methods with Harmony and reports each call to a matching GameHooks
 * channel as a before, an after and a faulted event. Each hook class pairs a first-priority
 * prefix, which calls RunBefore ahead of other prefixes, with a last-priority postfix and
 * finalizer, so RunAfter sees the result left by other postfixes and learns through __runOriginal
 * whether the game's method ran. The hitscan and backpack hooks also let a subscriber cancel the
 * call: their request object records a Skip, and the prefix then returns false so the game's
 * method does not run. The object for each call travels from prefix to postfix and finalizer
 * through Harmony's __state, and only hitscan calls are pooled. The finalizer reports only a
 * thrown exception and returns it, so the exception still reaches the caller.
 */
using System;
using System.Collections.Generic;
using Gear;
using HarmonyLib;
using Player;
using Weapon;

namespace ForgeCore;

/// <summary>The arguments and result of a bullet weapon's hitscan call.</summary>
public sealed class BulletHitCall
{
    /// <summary>The ray to search.</summary>
    public WeaponHitData? Data { get; internal set; }

    /// <summary>Whether the hitscan search may deal damage.</summary>
    public bool DoDamage { get; internal set; }

    /// <summary>Extra range added to the ray length.</summary>
    public float AdditionalDistance { get; internal set; }

    /// <summary>Damage search id.</summary>
    public uint DamageSearchId { get; internal set; }

    /// <summary>Whether target-center damage bonus is allowed.</summary>
    public bool AllowDirectionalBonus { get; internal set; }

    /// <summary>Whether a <c>Skip</c> replaced the call.</summary>
    public bool Skipped { get; private set; }

    /// <summary>The call's result, or the one <c>Skip</c> supplies.</summary>
    public bool Result { get; internal set; }

    /// <summary>
    /// Replaces the call with the given result; the game's own hitscan does not run.
    /// </summary>
    public void Skip(bool result = false)
    {
        // The prefix reads Skipped right after RunBefore, and Result becomes the method's return
        // value only when Skipped is set; calling Skip twice keeps the last result.
        Skipped = true;
        Result = result;
    }

    /// <summary>
    /// Runs before a call goes back to the pool. It clears only the skip flag, the result and the
    /// ray, so a reused call neither starts out skipped nor holds an old ray; the prefix overwrites
    /// every other input each time the call is popped again.
    /// </summary>
    internal void Reset()
    {
        Skipped = false;
        Result = false;
        Data = null;
    }
}

/// <summary>A request to set a backpack holding deployed or not, with its reply.</summary>
public sealed class BackpackDeploy
{
    /// <summary>Creates the request for one slot of one backpack.</summary>
    public BackpackDeploy(PlayerBackpack backpack, InventorySlot slot, bool mode)
    {
        Backpack = backpack;
        Slot = slot;
        Mode = mode;
    }

    /// <summary>The backpack whose holding is being set.</summary>
    public PlayerBackpack Backpack { get; }

    /// <summary>The slot whose holding is being set.</summary>
    public InventorySlot Slot { get; }

    /// <summary>True to deploy, false to sheathe.</summary>
    public bool Mode { get; }

    /// <summary>Whether a <c>Skip</c> replaced the call.</summary>
    public bool Skipped { get; private set; }

    /// <summary>
    /// Replaces the call: the game's own call does not run and the holding is left as it was.
    /// </summary>
    public void Skip() => Skipped = true;
}

/// <summary>Precedes the game's hitscan with a <see cref="BulletHitCall"/>.</summary>
[HarmonyPatch(typeof(BulletWeapon), nameof(BulletWeapon.BulletHit))]
internal static class BulletHitHook
{
    /// <summary>
    /// Calls handed out by the prefix and given back by Release. A hitscan started from inside a
    /// subscriber gets its own object, because the outer call has been popped and is not on the
    /// stack until it is released.
    /// </summary>
    private static readonly Stack<BulletHitCall> Pool = new();

    /// <summary>
    /// A call is released by the postfix when the method returns normally, or by the finalizer when
    /// an exception escapes, since Harmony skips postfixes after a throw.
    /// </summary>
    private static void Release(BulletHitCall call)
    {
        call.Reset();
        Pool.Push(call);
    }

    /// <summary>
    /// Returning false skips the game's hitscan, with __result already set to the subscriber's
    /// value; returning true leaves the call to the game.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static bool Before(
        WeaponHitData weaponRayData,
        bool           doDamage,
        float          additionalDis,
        uint           damageSearchID,
        bool           allowDirectionalBonus,
        ref bool       __result,
        out BulletHitCall __state)
    {
        // Assigning __state here hands the same object to this call's postfix and finalizer.
        var call               = __state = Pool.Count > 0 ? Pool.Pop() : new BulletHitCall();
        call.Data              = weaponRayData;
        call.DoDamage          = doDamage;
        call.AdditionalDistance = additionalDis;
        call.DamageSearchId    = damageSearchID;
        call.AllowDirectionalBonus = allowDirectionalBonus;

        // Subscribers see the arguments as given, and changing them does not change the game's
        // call, since none of them is passed back by reference.
        GameHooks.BulletHit.RunBefore(call);
        if (!call.Skipped)
            return true;
        // Example: a subscriber calls Skip(true), so the game's hitscan does not run and BulletHit
        // returns true to its caller.
        __result = call.Result;
        return false;
    }

    /// <summary>
    /// Runs after the other postfixes, so the result it reads includes a skipped call's value or
    /// one another postfix changed; __runOriginal is false when any prefix skipped the game's
    /// method.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void After(BulletHitCall __state, bool __result, bool __runOriginal)
    {
        // The pooled object's Result is replaced by the final return value before subscribers see
        // it.
        __state.Result = __result;
        GameHooks.BulletHit.RunAfter(__state, __runOriginal);
        // The call is reset and reused once RunAfter returns, so a subscriber must not keep it
        // past that point.
        Release(__state);
    }

    /// <summary>
    /// Harmony runs this on every call; with no exception the postfix has already released the
    /// call, so nothing happens here.
    /// </summary>
    [HarmonyFinalizer]
    [HarmonyPriority(Priority.Last)]
    private static Exception? Faulted(Exception? __exception, BulletHitCall __state)
    {
        if (__exception is not null)
        {
            GameHooks.BulletHit.RunFaulted(__state, __exception);
            Release(__state);
        }
        // Returning the same exception keeps it thrown to the game's caller.
        return __exception;
    }
}

/// <summary>Reports a bullet weapon wielded.</summary>
[HarmonyPatch(typeof(BulletWeapon), nameof(BulletWeapon.OnWield))]
internal static class BulletWeaponWieldedHook
{
    /// <summary>
    /// The same three-part shape repeats in every hook below: the instance goes to RunBefore ahead
    /// of other prefixes, to RunAfter after other postfixes along with whether the original ran,
    /// and to RunFaulted only when an exception escapes, which is then rethrown.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Before(BulletWeapon __instance) =>
        GameHooks.BulletWeaponWielded.RunBefore(__instance);

    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void After(BulletWeapon __instance, bool __runOriginal) =>
        GameHooks.BulletWeaponWielded.RunAfter(__instance, __runOriginal);

    [HarmonyFinalizer]
    [HarmonyPriority(Priority.Last)]
    private static Exception? Faulted(Exception? __exception, BulletWeapon __instance)
    {
        if (__exception is not null) GameHooks.BulletWeaponWielded.RunFaulted(__instance, __exception);
        return __exception;
    }
}

/// <summary>Reports a request to show or hide a bullet weapon's magazine.</summary>
[HarmonyPatch(typeof(BulletWeapon), nameof(BulletWeapon.SetMagazineVisibile))]
internal static class MagazineVisibilityHook
{
    /// <summary>
    /// The weapon and the visibility argument travel as one tuple, built anew for each of the three
    /// events.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Before(BulletWeapon __instance, bool value) =>
        GameHooks.MagazineVisibility.RunBefore((__instance, value));

    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void After(BulletWeapon __instance, bool value, bool __runOriginal) =>
        GameHooks.MagazineVisibility.RunAfter((__instance, value), __runOriginal);

    [HarmonyFinalizer]
    [HarmonyPriority(Priority.Last)]
    private static Exception? Faulted(Exception? __exception, BulletWeapon __instance, bool value)
    {
        if (__exception is not null)
            GameHooks.MagazineVisibility.RunFaulted((__instance, value), __exception);
        return __exception;
    }
}

/// <summary>Reports a bullet weapon unwielded.</summary>
[HarmonyPatch(typeof(BulletWeapon), nameof(BulletWeapon.OnUnWield))]
internal static class BulletWeaponUnwieldedHook
{
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Before(BulletWeapon __instance) =>
        GameHooks.BulletWeaponUnwielded.RunBefore(__instance);

    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void After(BulletWeapon __instance, bool __runOriginal) =>
        GameHooks.BulletWeaponUnwielded.RunAfter(__instance, __runOriginal);

    [HarmonyFinalizer]
    [HarmonyPriority(Priority.Last)]
    private static Exception? Faulted(Exception? __exception, BulletWeapon __instance)
    {
        if (__exception is not null) GameHooks.BulletWeaponUnwielded.RunFaulted(__instance, __exception);
        return __exception;
    }
}

/// <summary>Reports the facts about an automatic weapon trigger that produced no shot.</summary>
[HarmonyPatch(typeof(BWA_Auto), nameof(BWA_Auto.OnFireShotEmptyClip))]
internal static class AutoDryFiredHook
{
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Before(BWA_Auto __instance) =>
        GameHooks.AutoDryFired.RunBefore(__instance);

    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void After(BWA_Auto __instance, bool __runOriginal) =>
        GameHooks.AutoDryFired.RunAfter(__instance, __runOriginal);

    [HarmonyFinalizer]
    [HarmonyPriority(Priority.Last)]
    private static Exception? Faulted(Exception? __exception, BWA_Auto __instance)
    {
        if (__exception is not null) GameHooks.AutoDryFired.RunFaulted(__instance, __exception);
        return __exception;
    }
}

/// <summary>Reports the facts about a semi-automatic weapon trigger that produced no shot.</summary>
[HarmonyPatch(typeof(BWA_Semi), nameof(BWA_Semi.OnFireShotEmptyClip))]
internal static class SemiDryFiredHook
{
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Before(BWA_Semi __instance) =>
        GameHooks.SemiDryFired.RunBefore(__instance);

    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void After(BWA_Semi __instance, bool __runOriginal) =>
        GameHooks.SemiDryFired.RunAfter(__instance, __runOriginal);

    [HarmonyFinalizer]
    [HarmonyPriority(Priority.Last)]
    private static Exception? Faulted(Exception? __exception, BWA_Semi __instance)
    {
        if (__exception is not null) GameHooks.SemiDryFired.RunFaulted(__instance, __exception);
        return __exception;
    }
}

/// <summary>Reports a gear's parts spawned.</summary>
[HarmonyPatch(typeof(GearPartHolder), nameof(GearPartHolder.OnAllPartsSpawned))]
internal static class GearPartsSpawnedHook
{
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Before(GearPartHolder __instance) =>
        GameHooks.GearPartsSpawned.RunBefore(__instance);

    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void After(GearPartHolder __instance, bool __runOriginal) =>
        GameHooks.GearPartsSpawned.RunAfter(__instance, __runOriginal);

    [HarmonyFinalizer]
    [HarmonyPriority(Priority.Last)]
    private static Exception? Faulted(Exception? __exception, GearPartHolder __instance)
    {
        if (__exception is not null) GameHooks.GearPartsSpawned.RunFaulted(__instance, __exception);
        return __exception;
    }
}

/// <summary>Reports a gear's spawn completed.</summary>
[HarmonyPatch(typeof(ItemEquippable), nameof(ItemEquippable.OnGearSpawnComplete))]
internal static class GearSpawnCompletedHook
{
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Before(ItemEquippable __instance) =>
        GameHooks.GearSpawnCompleted.RunBefore(__instance);

    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void After(ItemEquippable __instance, bool __runOriginal) =>
        GameHooks.GearSpawnCompleted.RunAfter(__instance, __runOriginal);

    [HarmonyFinalizer]
    [HarmonyPriority(Priority.Last)]
    private static Exception? Faulted(Exception? __exception, ItemEquippable __instance)
    {
        if (__exception is not null) GameHooks.GearSpawnCompleted.RunFaulted(__instance, __exception);
        return __exception;
    }
}

/// <summary>Reports a resource pack applied.</summary>
[HarmonyPatch(typeof(ResourcePackFirstPerson), nameof(ResourcePackFirstPerson.ApplyPack))]
internal static class ResourcePackAppliedHook
{
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Before(ResourcePackFirstPerson __instance) =>
        GameHooks.ResourcePackApplied.RunBefore(__instance);

    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void After(ResourcePackFirstPerson __instance, bool __runOriginal) =>
        GameHooks.ResourcePackApplied.RunAfter(__instance, __runOriginal);

    [HarmonyFinalizer]
    [HarmonyPriority(Priority.Last)]
    private static Exception? Faulted(Exception? __exception, ResourcePackFirstPerson __instance)
    {
        if (__exception is not null) GameHooks.ResourcePackApplied.RunFaulted(__instance, __exception);
        return __exception;
    }
}

/// <summary>Reports a reload triggered.</summary>
[HarmonyPatch(typeof(ItemEquippable), nameof(ItemEquippable.TryTriggerReloadAnimationSequence))]
internal static class ReloadTriggeredHook
{
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Before(ItemEquippable __instance) =>
        GameHooks.ReloadTriggered.RunBefore(__instance);

    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void After(ItemEquippable __instance, bool __runOriginal) =>
        GameHooks.ReloadTriggered.RunAfter(__instance, __runOriginal);

    [HarmonyFinalizer]
    [HarmonyPriority(Priority.Last)]
    private static Exception? Faulted(Exception? __exception, ItemEquippable __instance)
    {
        if (__exception is not null) GameHooks.ReloadTriggered.RunFaulted(__instance, __exception);
        return __exception;
    }
}

/// <summary>Reports a reload done.</summary>
[HarmonyPatch(typeof(ItemEquippable), "_TryTriggerReloadAnimationSequence_b__145_0")]
internal static class ReloadDoneHook
{
    /// <summary>
    /// The method is named by a string literal rather than nameof, so no build-time check confirms
    /// that it exists on ItemEquippable.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Before(ItemEquippable __instance) =>
        GameHooks.ReloadDone.RunBefore(__instance);

    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void After(ItemEquippable __instance, bool __runOriginal) =>
        GameHooks.ReloadDone.RunAfter(__instance, __runOriginal);

    [HarmonyFinalizer]
    [HarmonyPriority(Priority.Last)]
    private static Exception? Faulted(Exception? __exception, ItemEquippable __instance)
    {
        if (__exception is not null) GameHooks.ReloadDone.RunFaulted(__instance, __exception);
        return __exception;
    }
}

/// <summary>Precedes a backpack holding being set, and lets a subscriber refuse it.</summary>
[HarmonyPatch(typeof(PlayerBackpack), nameof(PlayerBackpack.SetDeployed))]
internal static class BackpackDeployedHook
{
    /// <summary>
    /// A fresh request is built for each call. A subscriber that calls Skip in RunBefore makes this
    /// prefix return false, so SetDeployed does not run and the holding stays as it was.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static bool Before(PlayerBackpack __instance, InventorySlot slot, bool mode, out BackpackDeploy __state)
    {
        __state = new BackpackDeploy(__instance, slot, mode);
        GameHooks.BackpackDeployed.RunBefore(__state);
        return !__state.Skipped;
    }

    /// <summary>
    /// __runOriginal tells subscribers whether SetDeployed actually ran; it is false after a Skip
    /// or after another prefix refuses the call.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void After(BackpackDeploy __state, bool __runOriginal) =>
        GameHooks.BackpackDeployed.RunAfter(__state, __runOriginal);

    [HarmonyFinalizer]
    [HarmonyPriority(Priority.Last)]
    private static Exception? Faulted(Exception? __exception, BackpackDeploy __state)
    {
        if (__exception is not null) GameHooks.BackpackDeployed.RunFaulted(__state, __exception);
        return __exception;
    }
}

/// <summary>Reports a sentrygun spawned.</summary>
[HarmonyPatch(typeof(SentryGunInstance), nameof(SentryGunInstance.OnSpawn))]
internal static class SentrySpawnedHook
{
    /// <summary>
    /// The sentry and its spawn data are packed into the state tuple once, so the before, after and
    /// faulted subscribers all receive the same pair of values.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Before(SentryGunInstance __instance, pGearSpawnData spawnData, out (SentryGunInstance, pGearSpawnData) __state)
    {
        __state = (__instance, spawnData);
        GameHooks.SentrySpawned.RunBefore(__state);
    }

    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void After((SentryGunInstance, pGearSpawnData) __state, bool __runOriginal) =>
        GameHooks.SentrySpawned.RunAfter(__state, __runOriginal);

    [HarmonyFinalizer]
    [HarmonyPriority(Priority.Last)]
    private static Exception? Faulted(Exception? __exception, (SentryGunInstance, pGearSpawnData) __state)
    {
        if (__exception is not null) GameHooks.SentrySpawned.RunFaulted(__state, __exception);
        return __exception;
    }
}
