/*
 * Brackets door, reactor, chained-puzzle, container, generator, pickup and terminal methods with
 * Harmony patches that forward each call to a GameHooks channel. Each uses the same prefix,
 * postfix and finalizer pattern, and multi-argument calls are packed into tuples, with the old
 * state before the new where both exist. The reactor message hook differs: it hands handlers a
 * shared ReactorMessageCall object instead of a tuple. Its prefix copies the edited Message back
 * into the original's msg argument before the original runs, so handlers can rewrite the text that
 * is shown.
 */
using System;
using ChainedPuzzles;
using HarmonyLib;
using LevelGeneration;

namespace ForgeCore;

/// <summary>
/// The door and its state are packed into a tuple at each end. Parameter names must match the
/// original's for Harmony to bind them.
/// </summary>
[HarmonyPatch(typeof(LG_WeakDoor), nameof(LG_WeakDoor.OnSyncDoorStateChange))]
internal static class WeakDoorStateHook
{
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Before(LG_WeakDoor __instance, pDoorState state) =>
        GameHooks.WeakDoorState.RunBefore((__instance, state));

    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void After(LG_WeakDoor __instance, pDoorState state, bool __runOriginal) =>
        GameHooks.WeakDoorState.RunAfter((__instance, state), __runOriginal);

    /// <summary>
    /// Returns the exception it was given, so a fault is both reported and still propagated.
    /// </summary>
    [HarmonyFinalizer]
    [HarmonyPriority(Priority.Last)]
    private static Exception? Faulted(Exception? __exception, LG_WeakDoor __instance, pDoorState state)
    {
        if (__exception is not null)
            GameHooks.WeakDoorState.RunFaulted((__instance, state), __exception);
        return __exception;
    }
}

/// <summary>
/// The call a reactor message handler edits. One instance is reused for every call of the hook.
/// </summary>
public sealed class ReactorMessageCall
{
    /// <summary>
    /// Only Message has a public setter; the others are set by Fill alone. Handlers can change the
    /// text but not the reactor, the visibility or the timer strings.
    /// </summary>
    public LG_WardenObjective_Reactor? Reactor { get; internal set; }
    public bool Visible { get; internal set; }
    /// <summary>
    /// Empty until the first Fill. After that it holds the msg of the latest call, or whatever a
    /// handler wrote into it.
    /// </summary>
    public string Message { get; set; } = "";
    public string TimerPrefix { get; internal set; } = "";
    public string TimerSuffix { get; internal set; } = "";

    /// <summary>
    /// Overwrites every property, so nothing from the previous call survives. It returns the same
    /// instance so a hook can pass it straight into a channel call. A handler that keeps the object
    /// after its call will see the next call's values.
    /// </summary>
    internal ReactorMessageCall Fill(LG_WardenObjective_Reactor? reactor, bool visible, string msg,
        string timerPrefix, string timerSuffix)
    {
        Reactor = reactor;
        Visible = visible;
        Message = msg;
        TimerPrefix = timerPrefix;
        TimerSuffix = timerSuffix;
        return this;
    }
}

[HarmonyPatch(typeof(LG_WardenObjective_Reactor), nameof(LG_WardenObjective_Reactor.SetGUIMessage))]
internal static class ReactorMessageHook
{
    // Reused for every call; the prefix writes the handlers' Message back into the original's argument.
    private static readonly ReactorMessageCall Call = new();

    /// <summary>
    /// ref string msg lets the prefix replace the argument the original will receive.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Before(LG_WardenObjective_Reactor __instance, bool visible, ref string msg, string timerPrefix, string timerSuffix)
    {
        GameHooks.ReactorMessage.RunBefore(Call.Fill(__instance, visible, msg, timerPrefix, timerSuffix));
        // Fill seeded Message with the incoming msg, so if no handler edits it the argument is
        // left as it was. For example, msg "A" stays "A", while a handler that sets Message to "B"
        // makes the original receive "B".
        msg = Call.Message;
    }

    /// <summary>
    /// msg here is the argument after the prefix's write-back, so the postfix reports the text the
    /// original actually received. Fill runs again and replaces the prefix's values. A Message
    /// edited at this end is not copied anywhere.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void After(LG_WardenObjective_Reactor __instance, bool visible, string msg, string timerPrefix, string timerSuffix, bool __runOriginal) =>
        GameHooks.ReactorMessage.RunAfter(Call.Fill(__instance, visible, msg, timerPrefix, timerSuffix), __runOriginal);

    /// <summary>
    /// The finalizer refills the same object, using msg as it stands after the prefix's write-back.
    /// </summary>
    [HarmonyFinalizer]
    [HarmonyPriority(Priority.Last)]
    private static Exception? Faulted(Exception? __exception, LG_WardenObjective_Reactor __instance, bool visible, string msg, string timerPrefix, string timerSuffix)
    {
        if (__exception is not null)
            GameHooks.ReactorMessage.RunFaulted(Call.Fill(__instance, visible, msg, timerPrefix, timerSuffix), __exception);
        return __exception;
    }
}

/// <summary>
/// Old state, new state and the drop-in flag join the reactor in a four-field tuple, in parameter
/// order at every end.
/// </summary>
[HarmonyPatch(typeof(LG_WardenObjective_Reactor), nameof(LG_WardenObjective_Reactor.OnStateChange))]
internal static class ReactorStateHook
{
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Before(LG_WardenObjective_Reactor __instance, pReactorState oldState,
        pReactorState newState, bool isDropinState) =>
        GameHooks.ReactorState.RunBefore((__instance, oldState, newState, isDropinState));

    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void After(LG_WardenObjective_Reactor __instance, pReactorState oldState,
        pReactorState newState, bool isDropinState, bool __runOriginal) =>
        GameHooks.ReactorState.RunAfter((__instance, oldState, newState, isDropinState), __runOriginal);

    [HarmonyFinalizer]
    [HarmonyPriority(Priority.Last)]
    private static Exception? Faulted(Exception? __exception, LG_WardenObjective_Reactor __instance,
        pReactorState oldState, pReactorState newState, bool isDropinState)
    {
        if (__exception is not null)
            GameHooks.ReactorState.RunFaulted((__instance, oldState, newState, isDropinState), __exception);
        return __exception;
    }
}

/// <summary>
/// The puzzle instance is packed with its old and new state, in that order, for all three ends.
/// </summary>
[HarmonyPatch(typeof(ChainedPuzzleInstance), nameof(ChainedPuzzleInstance.OnStateChange))]
internal static class PuzzleStateHook
{
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Before(ChainedPuzzleInstance __instance, pChainedPuzzleState oldState,
        pChainedPuzzleState newState) =>
        GameHooks.PuzzleState.RunBefore((__instance, oldState, newState));

    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void After(ChainedPuzzleInstance __instance, pChainedPuzzleState oldState,
        pChainedPuzzleState newState, bool __runOriginal) =>
        GameHooks.PuzzleState.RunAfter((__instance, oldState, newState), __runOriginal);

    [HarmonyFinalizer]
    [HarmonyPriority(Priority.Last)]
    private static Exception? Faulted(Exception? __exception, ChainedPuzzleInstance __instance,
        pChainedPuzzleState oldState, pChainedPuzzleState newState)
    {
        if (__exception is not null)
            GameHooks.PuzzleState.RunFaulted((__instance, oldState, newState), __exception);
        return __exception;
    }
}

/// <summary>
/// Only the new state is bound here, so handlers get the container and its new state as a two-field
/// tuple.
/// </summary>
[HarmonyPatch(typeof(LG_ResourceContainer_Sync), nameof(LG_ResourceContainer_Sync.OnStateChange))]
internal static class ResourceContainerStateHook
{
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Before(LG_ResourceContainer_Sync __instance, pResourceContainerItemState newState) =>
        GameHooks.ResourceContainerState.RunBefore((__instance, newState));

    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void After(LG_ResourceContainer_Sync __instance, pResourceContainerItemState newState, bool __runOriginal) =>
        GameHooks.ResourceContainerState.RunAfter((__instance, newState), __runOriginal);

    [HarmonyFinalizer]
    [HarmonyPriority(Priority.Last)]
    private static Exception? Faulted(Exception? __exception, LG_ResourceContainer_Sync __instance,
        pResourceContainerItemState newState)
    {
        if (__exception is not null)
            GameHooks.ResourceContainerState.RunFaulted((__instance, newState), __exception);
        return __exception;
    }
}

/// <summary>
/// Like the container hook, this binds only the new state alongside the generator.
/// </summary>
[HarmonyPatch(typeof(LG_PowerGenerator_Core), nameof(LG_PowerGenerator_Core.OnStateChange))]
internal static class GeneratorStateHook
{
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Before(LG_PowerGenerator_Core __instance, pPowerGeneratorState newState) =>
        GameHooks.GeneratorState.RunBefore((__instance, newState));

    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void After(LG_PowerGenerator_Core __instance, pPowerGeneratorState newState, bool __runOriginal) =>
        GameHooks.GeneratorState.RunAfter((__instance, newState), __runOriginal);

    [HarmonyFinalizer]
    [HarmonyPriority(Priority.Last)]
    private static Exception? Faulted(Exception? __exception, LG_PowerGenerator_Core __instance,
        pPowerGeneratorState newState)
    {
        if (__exception is not null)
            GameHooks.GeneratorState.RunFaulted((__instance, newState), __exception);
        return __exception;
    }
}

/// <summary>
/// isRecall rides as the fourth tuple field, after both states.
/// </summary>
[HarmonyPatch(typeof(LG_PickupItem_Sync), nameof(LG_PickupItem_Sync.OnStateChange))]
internal static class PickupItemStateHook
{
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Before(LG_PickupItem_Sync __instance, pPickupItemState oldState,
        pPickupItemState newState, bool isRecall) =>
        GameHooks.PickupItemState.RunBefore((__instance, oldState, newState, isRecall));

    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void After(LG_PickupItem_Sync __instance, pPickupItemState oldState,
        pPickupItemState newState, bool isRecall, bool __runOriginal) =>
        GameHooks.PickupItemState.RunAfter((__instance, oldState, newState, isRecall), __runOriginal);

    [HarmonyFinalizer]
    [HarmonyPriority(Priority.Last)]
    private static Exception? Faulted(Exception? __exception, LG_PickupItem_Sync __instance,
        pPickupItemState oldState, pPickupItemState newState, bool isRecall)
    {
        if (__exception is not null)
            GameHooks.PickupItemState.RunFaulted((__instance, oldState, newState, isRecall), __exception);
        return __exception;
    }
}

/// <summary>
/// The command value and the input line both go into the tuple together with the interpreter.
/// </summary>
[HarmonyPatch(typeof(LG_ComputerTerminalCommandInterpreter), nameof(LG_ComputerTerminalCommandInterpreter.ReceiveCommand))]
internal static class TerminalCommandHook
{
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Before(LG_ComputerTerminalCommandInterpreter __instance, TERM_Command cmd, string inputLine) =>
        GameHooks.TerminalCommand.RunBefore((__instance, cmd, inputLine));

    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void After(LG_ComputerTerminalCommandInterpreter __instance, TERM_Command cmd, string inputLine, bool __runOriginal) =>
        GameHooks.TerminalCommand.RunAfter((__instance, cmd, inputLine), __runOriginal);

    [HarmonyFinalizer]
    [HarmonyPriority(Priority.Last)]
    private static Exception? Faulted(Exception? __exception, LG_ComputerTerminalCommandInterpreter __instance,
        TERM_Command cmd, string inputLine)
    {
        if (__exception is not null)
            GameHooks.TerminalCommand.RunFaulted((__instance, cmd, inputLine), __exception);
        return __exception;
    }
}
