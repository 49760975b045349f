/*
 * Forwards the game's state changes, terminal commands, noise and enemy behaviour to GameHooks
 * events through Harmony prefix, postfix and finalizer patches. Each hook packs its arguments into
 * one value, either a tuple or a single object. Each stage builds that value again from its own
 * parameters rather than passing it through __state. The reactor message hook differs: it passes
 * one shared, mutable ReactorMessageCall and copies its Message back into the game method's ref
 * argument, so before-handlers can change the text shown. The two scream hooks put their patch
 * targets on each method rather than on the class.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using SNetwork;
using Player;
using CellMenu;
using GameData;
using Localization;
using LevelGeneration;
using GTFO.API;
using ChainedPuzzles;
using Enemies;
using HarmonyLib;
using UnityEngine;
using static SNetwork.SNet_Player;
using P = ForgeCore.Patches;

namespace ForgeCore;

/// <summary>
/// The event value is the tuple (door, state); the same pair is rebuilt in the postfix and the
/// finalizer from their own arguments.
/// </summary>
[HarmonyPatch(typeof(LG_WeakDoor), nameof(LG_WeakDoor.OnSyncDoorStateChange))]
internal static class WeakDoorStateHook
{
    /// <summary>
    /// Same shape for every hook below. The prefix runs first among prefixes and the postfix and
    /// finalizer last among theirs, so handlers see the arguments before and the outcome after
    /// other patches. The arguments are packed into one value per event. The finalizer reports only
    /// real exceptions and returns the exception unchanged, so the game still sees the same error.
    /// </summary>
    [HarmonyPrefix, HarmonyPriority(Priority.First)] private static void Before(LG_WeakDoor __instance, pDoorState state) => GameHooks.WeakDoorState.RunBefore((__instance, state));
    /// <summary>
    /// __runOriginal is false when another prefix skipped OnSyncDoorStateChange, so after-handlers
    /// still run but learn that the door code did not.
    /// </summary>
    [HarmonyPostfix, HarmonyPriority(Priority.Last)] private static void After(LG_WeakDoor __instance, pDoorState state, bool __runOriginal) => GameHooks.WeakDoorState.RunAfter((__instance, state), __runOriginal);
    /// <summary>
    /// Postfixes do not run when the method throws, so this finalizer is the only stage that
    /// reports a failed door change.
    /// </summary>
    [HarmonyFinalizer, HarmonyPriority(Priority.Last)] private static Exception? Faulted(Exception? __exception, LG_WeakDoor __instance, pDoorState state) { if (__exception != null) GameHooks.WeakDoorState.RunFaulted((__instance, state), __exception); return __exception; }
}

/// <summary>
/// Reused across calls, so a handler must not keep this object after its callback returns. Only
/// Message is publicly settable. A before-handler can change the shown text with it.
/// </summary>
public sealed class ReactorMessageCall
{
    /// <summary>
    /// Overwrites all five properties, including any Message a handler set earlier, and returns
    /// this so a stage can fill and pass the object in one expression.
    /// </summary>
    internal ReactorMessageCall Fill(LG_WardenObjective_Reactor reactor, bool visible, string message, string timerPrefix, string timerSuffix)
    {
        Reactor = reactor;
        Visible = visible;
        Message = message;
        TimerPrefix = timerPrefix;
        TimerSuffix = timerSuffix;
        return this;
    }

    /// <summary>
    /// null! only silences the nullable warning; Reactor stays null until the first Fill.
    /// </summary>
    public LG_WardenObjective_Reactor Reactor { get; internal set; } = null!;
    public bool Visible { get; internal set; }
    public string Message { get; set; } = "";
    public string TimerPrefix { get; internal set; } = "";
    public string TimerSuffix { get; internal set; } = "";
}

/// <summary>
/// Example: SetGUIMessage(true, "A", p, s) fills Call with Message "A". If a before-handler sets
/// Message to "B", the prefix assigns "B" to msg and the game method runs with "B"; with no change,
/// msg stays "A". Because Call is shared by every reactor and stage, each Fill replaces whatever
/// the previous stage left.
/// </summary>
[HarmonyPatch(typeof(LG_WardenObjective_Reactor), nameof(LG_WardenObjective_Reactor.SetGUIMessage))]
internal static class ReactorMessageHook
{
    /// <summary>
    /// One shared instance, refilled at every stage, so no allocation is made per call.
    /// </summary>
    private static readonly ReactorMessageCall Call = new();

    /// <summary>
    /// Message is written back through the ref parameter, so a before-handler's change reaches the
    /// original method.
    /// </summary>
    [HarmonyPrefix, HarmonyPriority(Priority.First)] private static void Before(LG_WardenObjective_Reactor __instance, bool visible, ref string msg, string timerPrefix, string timerSuffix) { GameHooks.ReactorMessage.RunBefore(Call.Fill(__instance, visible, msg, timerPrefix, timerSuffix)); msg = Call.Message; }
    /// <summary>
    /// Refilled so after-handlers see this call's arguments even if the instance was reused in
    /// between. Setting Message here has no effect, because nothing reads it back.
    /// </summary>
    [HarmonyPostfix, HarmonyPriority(Priority.Last)] private static void After(LG_WardenObjective_Reactor __instance, bool visible, string msg, string timerPrefix, string timerSuffix, bool __runOriginal) => GameHooks.ReactorMessage.RunAfter(Call.Fill(__instance, visible, msg, timerPrefix, timerSuffix), __runOriginal);
    /// <summary>
    /// The finalizer also refills from its own parameters, so faulted handlers see this call's
    /// reactor and arguments on the shared object.
    /// </summary>
    [HarmonyFinalizer, HarmonyPriority(Priority.Last)] private static Exception? Faulted(Exception? __exception, LG_WardenObjective_Reactor __instance, bool visible, string msg, string timerPrefix, string timerSuffix) { if (__exception != null) GameHooks.ReactorMessage.RunFaulted(Call.Fill(__instance, visible, msg, timerPrefix, timerSuffix), __exception); return __exception; }
}

/// <summary>
/// The tuple is (reactor, oldState, newState, isDropinState), in parameter order, so handlers get
/// both states of the change.
/// </summary>
[HarmonyPatch(typeof(LG_WardenObjective_Reactor), nameof(LG_WardenObjective_Reactor.OnStateChange))]
internal static class ReactorStateHook
{
    /// <summary>
    /// Runs before the body of OnStateChange, so before-handlers see the reactor before that call's
    /// work.
    /// </summary>
    [HarmonyPrefix, HarmonyPriority(Priority.First)] private static void Before(LG_WardenObjective_Reactor __instance, pReactorState oldState, pReactorState newState, bool isDropinState) => GameHooks.ReactorState.RunBefore((__instance, oldState, newState, isDropinState));
    [HarmonyPostfix, HarmonyPriority(Priority.Last)] private static void After(LG_WardenObjective_Reactor __instance, pReactorState oldState, pReactorState newState, bool isDropinState, bool __runOriginal) => GameHooks.ReactorState.RunAfter((__instance, oldState, newState, isDropinState), __runOriginal);
    /// <summary>
    /// Faulted handlers receive the same four-field tuple, so they can tell which transition threw.
    /// </summary>
    [HarmonyFinalizer, HarmonyPriority(Priority.Last)] private static Exception? Faulted(Exception? __exception, LG_WardenObjective_Reactor __instance, pReactorState oldState, pReactorState newState, bool isDropinState) { if (__exception != null) GameHooks.ReactorState.RunFaulted((__instance, oldState, newState, isDropinState), __exception); return __exception; }
}

/// <summary>
/// Tuple: (puzzle, oldState, newState); unlike the reactor hook there is no drop-in flag.
/// </summary>
[HarmonyPatch(typeof(ChainedPuzzleInstance), nameof(ChainedPuzzleInstance.OnStateChange))]
internal static class PuzzleStateHook
{
    /// <summary>
    /// Harmony binds these arguments by name, so oldState and newState must match the parameter
    /// names of OnStateChange.
    /// </summary>
    [HarmonyPrefix, HarmonyPriority(Priority.First)] private static void Before(ChainedPuzzleInstance __instance, pChainedPuzzleState oldState, pChainedPuzzleState newState) => GameHooks.PuzzleState.RunBefore((__instance, oldState, newState));
    [HarmonyPostfix, HarmonyPriority(Priority.Last)] private static void After(ChainedPuzzleInstance __instance, pChainedPuzzleState oldState, pChainedPuzzleState newState, bool __runOriginal) => GameHooks.PuzzleState.RunAfter((__instance, oldState, newState), __runOriginal);
    /// <summary>
    /// Returning the exception keeps the puzzle's failure visible to the caller; returning null
    /// would suppress it.
    /// </summary>
    [HarmonyFinalizer, HarmonyPriority(Priority.Last)] private static Exception? Faulted(Exception? __exception, ChainedPuzzleInstance __instance, pChainedPuzzleState oldState, pChainedPuzzleState newState) { if (__exception != null) GameHooks.PuzzleState.RunFaulted((__instance, oldState, newState), __exception); return __exception; }
}

/// <summary>
/// Only newState is bound, so handlers get (container, newState) and have no old state to compare
/// with.
/// </summary>
[HarmonyPatch(typeof(LG_ResourceContainer_Sync), nameof(LG_ResourceContainer_Sync.OnStateChange))]
internal static class ResourceContainerStateHook
{
    /// <summary>
    /// If the game method's parameter had another name, Harmony could not bind newState and
    /// applying this patch would fail.
    /// </summary>
    [HarmonyPrefix, HarmonyPriority(Priority.First)] private static void Before(LG_ResourceContainer_Sync __instance, pResourceContainerItemState newState) => GameHooks.ResourceContainerState.RunBefore((__instance, newState));
    [HarmonyPostfix, HarmonyPriority(Priority.Last)] private static void After(LG_ResourceContainer_Sync __instance, pResourceContainerItemState newState, bool __runOriginal) => GameHooks.ResourceContainerState.RunAfter((__instance, newState), __runOriginal);
    [HarmonyFinalizer, HarmonyPriority(Priority.Last)] private static Exception? Faulted(Exception? __exception, LG_ResourceContainer_Sync __instance, pResourceContainerItemState newState) { if (__exception != null) GameHooks.ResourceContainerState.RunFaulted((__instance, newState), __exception); return __exception; }
}

/// <summary>
/// Same two-field shape as the container hook: (generator, newState).
/// </summary>
[HarmonyPatch(typeof(LG_PowerGenerator_Core), nameof(LG_PowerGenerator_Core.OnStateChange))]
internal static class GeneratorStateHook
{
    [HarmonyPrefix, HarmonyPriority(Priority.First)] private static void Before(LG_PowerGenerator_Core __instance, pPowerGeneratorState newState) => GameHooks.GeneratorState.RunBefore((__instance, newState));
    [HarmonyPostfix, HarmonyPriority(Priority.Last)] private static void After(LG_PowerGenerator_Core __instance, pPowerGeneratorState newState, bool __runOriginal) => GameHooks.GeneratorState.RunAfter((__instance, newState), __runOriginal);
    /// <summary>
    /// Rebuilds (generator, newState) from its own parameters, since this hook keeps no __state.
    /// </summary>
    [HarmonyFinalizer, HarmonyPriority(Priority.Last)] private static Exception? Faulted(Exception? __exception, LG_PowerGenerator_Core __instance, pPowerGeneratorState newState) { if (__exception != null) GameHooks.GeneratorState.RunFaulted((__instance, newState), __exception); return __exception; }
}

/// <summary>
/// Tuple: (item, oldState, newState, isRecall); the flag is passed on exactly as the game method
/// receives it.
/// </summary>
[HarmonyPatch(typeof(LG_PickupItem_Sync), nameof(LG_PickupItem_Sync.OnStateChange))]
internal static class PickupItemStateHook
{
    /// <summary>
    /// isRecall is bound by name like the other arguments.
    /// </summary>
    [HarmonyPrefix, HarmonyPriority(Priority.First)] private static void Before(LG_PickupItem_Sync __instance, pPickupItemState oldState, pPickupItemState newState, bool isRecall) => GameHooks.PickupItemState.RunBefore((__instance, oldState, newState, isRecall));
    [HarmonyPostfix, HarmonyPriority(Priority.Last)] private static void After(LG_PickupItem_Sync __instance, pPickupItemState oldState, pPickupItemState newState, bool isRecall, bool __runOriginal) => GameHooks.PickupItemState.RunAfter((__instance, oldState, newState, isRecall), __runOriginal);
    [HarmonyFinalizer, HarmonyPriority(Priority.Last)] private static Exception? Faulted(Exception? __exception, LG_PickupItem_Sync __instance, pPickupItemState oldState, pPickupItemState newState, bool isRecall) { if (__exception != null) GameHooks.PickupItemState.RunFaulted((__instance, oldState, newState, isRecall), __exception); return __exception; }
}

/// <summary>
/// Handlers get (interpreter, cmd, inputLine): both the TERM_Command value and the input string.
/// </summary>
[HarmonyPatch(typeof(LG_ComputerTerminalCommandInterpreter), nameof(LG_ComputerTerminalCommandInterpreter.ReceiveCommand))]
internal static class TerminalCommandHook
{
    [HarmonyPrefix, HarmonyPriority(Priority.First)] private static void Before(LG_ComputerTerminalCommandInterpreter __instance, TERM_Command cmd, string inputLine) => GameHooks.TerminalCommand.RunBefore((__instance, cmd, inputLine));
    /// <summary>
    /// Priority.Last puts this postfix after the other postfixes on ReceiveCommand, so
    /// after-handlers see the outcome of those patches too.
    /// </summary>
    [HarmonyPostfix, HarmonyPriority(Priority.Last)] private static void After(LG_ComputerTerminalCommandInterpreter __instance, TERM_Command cmd, string inputLine, bool __runOriginal) => GameHooks.TerminalCommand.RunAfter((__instance, cmd, inputLine), __runOriginal);
    /// <summary>
    /// inputLine also reaches faulted handlers, so a failing command can be matched to its text.
    /// </summary>
    [HarmonyFinalizer, HarmonyPriority(Priority.Last)] private static Exception? Faulted(Exception? __exception, LG_ComputerTerminalCommandInterpreter __instance, TERM_Command cmd, string inputLine) { if (__exception != null) GameHooks.TerminalCommand.RunFaulted((__instance, cmd, inputLine), __exception); return __exception; }
}

/// <summary>
/// No __instance is bound, so the event value is the NM_NoiseData alone rather than a tuple.
/// </summary>
[HarmonyPatch(typeof(NoiseManager), nameof(NoiseManager.MakeNoise))]
internal static class NoiseMadeHook
{
    /// <summary>
    /// Fires on every MakeNoise call, before the game method runs with noiseData.
    /// </summary>
    [HarmonyPrefix, HarmonyPriority(Priority.First)] private static void Before(NM_NoiseData noiseData) => GameHooks.NoiseMade.RunBefore(noiseData);
    [HarmonyPostfix, HarmonyPriority(Priority.Last)] private static void After(NM_NoiseData noiseData, bool __runOriginal) => GameHooks.NoiseMade.RunAfter(noiseData, __runOriginal);
    /// <summary>
    /// Only noiseData is passed to RunFaulted, the same value the other two stages report.
    /// </summary>
    [HarmonyFinalizer, HarmonyPriority(Priority.Last)] private static Exception? Faulted(Exception? __exception, NM_NoiseData noiseData) { if (__exception != null) GameHooks.NoiseMade.RunFaulted(noiseData, __exception); return __exception; }
}

/// <summary>
/// Single-object hooks like this one pass __instance as the event value, with no tuple.
/// </summary>
[HarmonyPatch(typeof(ES_ScoutScream), nameof(ES_ScoutScream.ActivateState))]
internal static class ScoutScreamActivatedHook
{
    [HarmonyPrefix, HarmonyPriority(Priority.First)] private static void Before(ES_ScoutScream __instance) => GameHooks.ScoutScreamActivated.RunBefore(__instance);
    /// <summary>
    /// __runOriginal tells after-handlers whether ActivateState actually ran for this state object.
    /// </summary>
    [HarmonyPostfix, HarmonyPriority(Priority.Last)] private static void After(ES_ScoutScream __instance, bool __runOriginal) => GameHooks.ScoutScreamActivated.RunAfter(__instance, __runOriginal);
    [HarmonyFinalizer, HarmonyPriority(Priority.Last)] private static Exception? Faulted(Exception? __exception, ES_ScoutScream __instance) { if (__exception != null) GameHooks.ScoutScreamActivated.RunFaulted(__instance, __exception); return __exception; }
}

[HarmonyPatch(typeof(ES_ScoutDetection), nameof(ES_ScoutDetection.CommonEnter))]
internal static class ScoutDetectionEnteredHook
{
    [HarmonyPrefix, HarmonyPriority(Priority.First)] private static void Before(ES_ScoutDetection __instance) => GameHooks.ScoutDetectionEntered.RunBefore(__instance);
    [HarmonyPostfix, HarmonyPriority(Priority.Last)] private static void After(ES_ScoutDetection __instance, bool __runOriginal) => GameHooks.ScoutDetectionEntered.RunAfter(__instance, __runOriginal);
    /// <summary>
    /// Returning __exception leaves CommonEnter's error with the caller as it was.
    /// </summary>
    [HarmonyFinalizer, HarmonyPriority(Priority.Last)] private static Exception? Faulted(Exception? __exception, ES_ScoutDetection __instance) { if (__exception != null) GameHooks.ScoutDetectionEntered.RunFaulted(__instance, __exception); return __exception; }
}

/// <summary>
/// Tuple: (damage base, pExplosionDamageData). Unlike the bullet and melee hooks, no __state is
/// used, so each stage rebuilds the tuple from its parameters.
/// </summary>
[HarmonyPatch(typeof(Dam_EnemyDamageBase), nameof(Dam_EnemyDamageBase.ReceiveExplosionDamage))]
internal static class EnemyExplosionReceivedHook
{
    /// <summary>
    /// data is bound by name in each of the three stages.
    /// </summary>
    [HarmonyPrefix, HarmonyPriority(Priority.First)] private static void Before(Dam_EnemyDamageBase __instance, pExplosionDamageData data) => GameHooks.EnemyExplosionReceived.RunBefore((__instance, data));
    [HarmonyPostfix, HarmonyPriority(Priority.Last)] private static void After(Dam_EnemyDamageBase __instance, pExplosionDamageData data, bool __runOriginal) => GameHooks.EnemyExplosionReceived.RunAfter((__instance, data), __runOriginal);
    [HarmonyFinalizer, HarmonyPriority(Priority.Last)] private static Exception? Faulted(Exception? __exception, Dam_EnemyDamageBase __instance, pExplosionDamageData data) { if (__exception != null) GameHooks.EnemyExplosionReceived.RunFaulted((__instance, data), __exception); return __exception; }
}

/// <summary>
/// Tuple: (attack state, attackTargetPosition, animIndex), in parameter order.
/// </summary>
[HarmonyPatch(typeof(ES_EnemyAttackBase), nameof(ES_EnemyAttackBase.DoStartAttack))]
internal static class EnemyAttackStartedHook
{
    [HarmonyPrefix, HarmonyPriority(Priority.First)] private static void Before(ES_EnemyAttackBase __instance, Vector3 attackTargetPosition, int animIndex) => GameHooks.EnemyAttackStarted.RunBefore((__instance, attackTargetPosition, animIndex));
    [HarmonyPostfix, HarmonyPriority(Priority.Last)] private static void After(ES_EnemyAttackBase __instance, Vector3 attackTargetPosition, int animIndex, bool __runOriginal) => GameHooks.EnemyAttackStarted.RunAfter((__instance, attackTargetPosition, animIndex), __runOriginal);
    [HarmonyFinalizer, HarmonyPriority(Priority.Last)] private static Exception? Faulted(Exception? __exception, ES_EnemyAttackBase __instance, Vector3 attackTargetPosition, int animIndex) { if (__exception != null) GameHooks.EnemyAttackStarted.RunFaulted((__instance, attackTargetPosition, animIndex), __exception); return __exception; }
}

[HarmonyPatch(typeof(ES_Hitreact), nameof(ES_Hitreact.DoHitReact))]
internal static class EnemyHitreactedHook
{
    /// <summary>
    /// DoHitReact is reported with its state object alone; no argument of the call is bound.
    /// </summary>
    [HarmonyPrefix, HarmonyPriority(Priority.First)] private static void Before(ES_Hitreact __instance) => GameHooks.EnemyHitreacted.RunBefore(__instance);
    [HarmonyPostfix, HarmonyPriority(Priority.Last)] private static void After(ES_Hitreact __instance, bool __runOriginal) => GameHooks.EnemyHitreacted.RunAfter(__instance, __runOriginal);
    [HarmonyFinalizer, HarmonyPriority(Priority.Last)] private static Exception? Faulted(Exception? __exception, ES_Hitreact __instance) { if (__exception != null) GameHooks.EnemyHitreacted.RunFaulted(__instance, __exception); return __exception; }
}

internal static class EnemyScreamStartedHook
{
    /// <summary>
    /// The empty Type array selects the parameterless ActivateState overload. Each method carries
    /// its own target because the class has no patch attribute.
    /// </summary>
    [HarmonyPatch(typeof(ES_Scream), nameof(ES_Scream.ActivateState), new Type[0])]
    [HarmonyPrefix, HarmonyPriority(Priority.First)] private static void HostBefore(ES_Scream __instance) => GameHooks.EnemyScreamStarted.RunBefore(__instance);
    /// <summary>
    /// The three target attributes must stay identical; changing the Type array on one would attach
    /// that stage to a different ActivateState overload than the others.
    /// </summary>
    [HarmonyPatch(typeof(ES_Scream), nameof(ES_Scream.ActivateState), new Type[0])]
    [HarmonyPostfix, HarmonyPriority(Priority.Last)] private static void HostAfter(ES_Scream __instance, bool __runOriginal) => GameHooks.EnemyScreamStarted.RunAfter(__instance, __runOriginal);
    /// <summary>
    /// The finalizer repeats the same target, so failures of the parameterless overload reach
    /// EnemyScreamStarted.
    /// </summary>
    [HarmonyPatch(typeof(ES_Scream), nameof(ES_Scream.ActivateState), new Type[0])]
    [HarmonyFinalizer, HarmonyPriority(Priority.Last)] private static Exception? HostFaulted(Exception? __exception, ES_Scream __instance) { if (__exception != null) GameHooks.EnemyScreamStarted.RunFaulted(__instance, __exception); return __exception; }
}

internal static class EnemyScreamedHook
{
    /// <summary>
    /// A different method from the ActivateState hooks above, reported through the separate
    /// EnemyScreamed event.
    /// </summary>
    [HarmonyPatch(typeof(ES_Scream), nameof(ES_Scream.OnStateShouldBeActivated))]
    [HarmonyPrefix, HarmonyPriority(Priority.First)] private static void ClientBefore(ES_Scream __instance) => GameHooks.EnemyScreamed.RunBefore(__instance);
    /// <summary>
    /// Targets OnStateShouldBeActivated with no Type array, so the name alone selects the method.
    /// </summary>
    [HarmonyPatch(typeof(ES_Scream), nameof(ES_Scream.OnStateShouldBeActivated))]
    [HarmonyPostfix, HarmonyPriority(Priority.Last)] private static void ClientAfter(ES_Scream __instance, bool __runOriginal) => GameHooks.EnemyScreamed.RunAfter(__instance, __runOriginal);
    /// <summary>
    /// Same target as the prefix and postfix above; all three stages report through EnemyScreamed.
    /// </summary>
    [HarmonyPatch(typeof(ES_Scream), nameof(ES_Scream.OnStateShouldBeActivated))]
    [HarmonyFinalizer, HarmonyPriority(Priority.Last)] private static Exception? ClientFaulted(Exception? __exception, ES_Scream __instance) { if (__exception != null) GameHooks.EnemyScreamed.RunFaulted(__instance, __exception); return __exception; }
}

/// <summary>
/// The type is written with its Player namespace, and the hook passes the PlayerSyncIK instance
/// alone.
/// </summary>
[HarmonyPatch(typeof(Player.PlayerSyncIK), nameof(Player.PlayerSyncIK.UpdateIK))]
internal static class SyncIkSolvedHook
{
    [HarmonyPrefix, HarmonyPriority(Priority.First)] private static void Before(Player.PlayerSyncIK __instance) => GameHooks.SyncIkSolved.RunBefore(__instance);
    /// <summary>
    /// UpdateIK is wrapped on every call, so each update raises both a before event and an after
    /// event.
    /// </summary>
    [HarmonyPostfix, HarmonyPriority(Priority.Last)] private static void After(Player.PlayerSyncIK __instance, bool __runOriginal) => GameHooks.SyncIkSolved.RunAfter(__instance, __runOriginal);
    [HarmonyFinalizer, HarmonyPriority(Priority.Last)] private static Exception? Faulted(Exception? __exception, Player.PlayerSyncIK __instance) { if (__exception != null) GameHooks.SyncIkSolved.RunFaulted(__instance, __exception); return __exception; }
}
