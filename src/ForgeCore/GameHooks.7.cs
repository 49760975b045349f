/*
 * Exposes one shared bracket per hooked game method and ties each bracket to a Harmony patch class
 * that reports calls to it. Each wrapper has three parts. Its prefix calls RunBefore with the
 * patched instance, or with a tuple of the instance and some arguments. Its postfix calls RunAfter
 * along with whether the original ran. Its finalizer calls RunFaulted only when an exception
 * reached it, then returns that exception so it still propagates. The damage wrapper alone builds
 * a call object in the prefix and shares it across all three phases through Harmony's __state. It
 * also writes subscriber edits of the damage back into the game call.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace ForgeCore;

#region GameHooks — public API

/// <summary>
/// Mod-facing surface for every game call that is hooked. Each member is a
/// bracket shared by all subscribers of that hook; its wrapper runs the
/// subscribers before the original, after it, and when it faults.
/// </summary>
public static class GameHooks
{
    // ── Enemy lifecycle ────────────────────────────────────────────────────
    public static readonly Bracket<global::Enemies.EnemyAgent> EnemySetup = new("GameHooks.EnemySetup", typeof(EnemySetupHook));
    /// <summary>
    /// Each field pairs a string literal with the wrapper class whose Harmony methods call it.
    /// Renaming a field leaves its string unchanged, so the two must be edited together to stay
    /// matched.
    /// </summary>
    public static readonly Bracket<global::Enemies.EnemyAgent> EnemyDead = new("GameHooks.EnemyDead", typeof(EnemyDeadHook));
    public static readonly Bracket<global::Enemies.EnemyAgent> EnemyDespawned = new("GameHooks.EnemyDespawned", typeof(EnemyDespawnedHook));
    public static readonly Bracket<global::Enemies.EnemyAgent> EnemyDestroyed = new("GameHooks.EnemyDestroyed", typeof(EnemyDestroyedHook));
    public static readonly Bracket<global::Enemies.EnemyAI> EnemyModeChanged = new("GameHooks.EnemyModeChanged", typeof(EnemyModeChangedHook));
    /// <summary>
    /// Tuple payloads bundle the patched instance with original-method arguments. The element names
    /// are labels only, because the wrapper builds the tuple positionally in each phase, so adding
    /// or reordering an element here must be mirrored in EnemySyncSpawnedHook.
    /// </summary>
    public static readonly Bracket<(global::Enemies.EnemySync sync, global::Enemies.pEnemySpawnData spawnData)> EnemySyncSpawned = new("GameHooks.EnemySyncSpawned", typeof(EnemySyncSpawnedHook));
    public static readonly Bracket<global::Enemies.EnemySync> EnemySyncDespawned = new("GameHooks.EnemySyncDespawned", typeof(EnemySyncDespawnedHook));

    // ── Damage & death ─────────────────────────────────────────────────────
    public static readonly Bracket<EnemyDamageCall> EnemyDamageReceived = new("GameHooks.EnemyDamageReceived", typeof(EnemyDamageReceivedHook));
    public static readonly Bracket<global::Dam_EnemyDamageLimb> EnemyLimbDestroyed = new("GameHooks.EnemyLimbDestroyed", typeof(EnemyLimbDestroyedHook));
    public static readonly Bracket<global::Dam_EnemyDamageLimb_Custom> EnemyCustomLimbDestroyed = new("GameHooks.EnemyCustomLimbDestroyed", typeof(EnemyCustomLimbDestroyedHook));
    public static readonly Bracket<global::Dam_PlayerDamageLocal> LocalPlayerDied = new("GameHooks.LocalPlayerDied", typeof(LocalPlayerDiedHook));

    // ── Damage attribution ─────────────────────────────────────────────────
    public static readonly Bracket<(global::Dam_EnemyDamageBase target, global::pBulletDamageData data)> EnemyBulletReceived = new("GameHooks.EnemyBulletReceived", typeof(EnemyBulletReceivedHook));
    public static readonly Bracket<(global::Dam_EnemyDamageBase target, global::pFullDamageData data)> EnemyMeleeReceived = new("GameHooks.EnemyMeleeReceived", typeof(EnemyMeleeReceivedHook));
    public static readonly Bracket<(global::Dam_EnemyDamageBase damBase, Agents.Agent sourceTarget, Vector3 position, float damageAmount)> EnemyHitSent = new("GameHooks.EnemyHitSent", typeof(EnemyHitSentHook));

    // ── Level state machines ───────────────────────────────────────────────
    public static readonly Bracket<(LevelGeneration.LG_WeakDoor door, LevelGeneration.pDoorState state)> WeakDoorState = new("GameHooks.WeakDoorState", typeof(WeakDoorStateHook));
    /// <summary>
    /// ReactorState and PuzzleState carry both oldState and state, so a subscriber sees the whole
    /// transition in one payload without caching the previous value itself.
    /// </summary>
    public static readonly Bracket<(LevelGeneration.LG_WardenObjective_Reactor reactor, LevelGeneration.pReactorState oldState, LevelGeneration.pReactorState state, bool isStartup)> ReactorState = new("GameHooks.ReactorState", typeof(ReactorStateHook));
    public static readonly Bracket<ReactorMessageCall> ReactorMessage = new("GameHooks.ReactorMessage", typeof(ReactorMessageHook));
    public static readonly Bracket<(ChainedPuzzles.ChainedPuzzleInstance instance, ChainedPuzzles.pChainedPuzzleState oldState, ChainedPuzzles.pChainedPuzzleState state)> PuzzleState = new("GameHooks.PuzzleState", typeof(PuzzleStateHook));
    public static readonly Bracket<(LevelGeneration.LG_ResourceContainer_Sync container, LevelGeneration.pResourceContainerItemState state)> ResourceContainerState = new("GameHooks.ResourceContainerState", typeof(ResourceContainerStateHook));
    public static readonly Bracket<(LevelGeneration.LG_PowerGenerator_Core generator, LevelGeneration.pPowerGeneratorState state)> GeneratorState = new("GameHooks.GeneratorState", typeof(GeneratorStateHook));
    public static readonly Bracket<(LevelGeneration.LG_PickupItem_Sync pickup, LevelGeneration.pPickupItemState previousState, LevelGeneration.pPickupItemState state, bool isRecall)> PickupItemState = new("GameHooks.PickupItemState", typeof(PickupItemStateHook));

    // ── Terminal & noise ───────────────────────────────────────────────────
    public static readonly Bracket<(LevelGeneration.LG_ComputerTerminalCommandInterpreter interpreter, LevelGeneration.TERM_Command cmd, string inputLine)> TerminalCommand = new("GameHooks.TerminalCommand", typeof(TerminalCommandHook));
    public static readonly Bracket<global::NM_NoiseData> NoiseMade = new("GameHooks.NoiseMade", typeof(NoiseMadeHook));

    // ── Combat events ──────────────────────────────────────────────────────
    public static readonly Bracket<global::Enemies.ES_ScoutScream> ScoutScreamActivated = new("GameHooks.ScoutScreamActivated", typeof(ScoutScreamActivatedHook));
    public static readonly Bracket<global::ES_ScoutDetection> ScoutDetectionEntered = new("GameHooks.ScoutDetectionEntered", typeof(ScoutDetectionEnteredHook));
    public static readonly Bracket<(global::Dam_EnemyDamageBase target, global::pExplosionDamageData data)> EnemyExplosionReceived = new("GameHooks.EnemyExplosionReceived", typeof(EnemyExplosionReceivedHook));
    public static readonly Bracket<global::SurvivalWave> WaveStopped = new("GameHooks.WaveStopped", typeof(WaveStoppedHook));
    public static readonly Bracket<(global::Enemies.ES_EnemyAttackBase attack, Vector3 targetPos, int animIndex)> EnemyAttackStarted = new("GameHooks.EnemyAttackStarted", typeof(EnemyAttackStartedHook));
    public static readonly Bracket<global::ES_Hitreact> EnemyHitreacted = new("GameHooks.EnemyHitreacted", typeof(EnemyHitreactedHook));
    public static readonly Bracket<(Animator animator, int stateHashName)> AnimatorCrossFaded = new("GameHooks.AnimatorCrossFaded", typeof(AnimatorCrossFadedHook));
    public static readonly Bracket<(global::Enemies.ES_HibernateWakeUp state, float distance, float delay, bool isPropagatedWakeup)> HibernateWakeActivated = new("GameHooks.HibernateWakeActivated", typeof(HibernateWakeActivatedHook));
    public static readonly Bracket<global::Enemies.ES_Scream> EnemyScreamStarted = new("GameHooks.EnemyScreamStarted", typeof(EnemyScreamStartedHook));
    public static readonly Bracket<global::Enemies.ES_Scream> EnemyScreamed = new("GameHooks.EnemyScreamed", typeof(EnemyScreamedHook));
    public static readonly Bracket<(global::Enemies.ES_HibernateWakeUp instance, bool damaged, int sourcePlayer, float damage, bool hitLight)> HibernateWakeupStarted = new("GameHooks.HibernateWakeupStarted", typeof(HibernateWakeupStartedHook));
    public static readonly Bracket<global::Enemies.ES_Hibernate> HibernateDetectionStarted = new("GameHooks.HibernateDetectionStarted", typeof(HibernateDetectionStartedHook));
    public static readonly Bracket<global::Enemies.ES_Hibernate> HibernateDetectionEnded = new("GameHooks.HibernateDetectionEnded", typeof(HibernateDetectionEndedHook));
    public static readonly Bracket<(global::Enemies.EB_Hibernating instance, global::NM_NoiseData noiseData, float distance01)> HibernatingNoiseHeard = new("GameHooks.HibernatingNoiseHeard", typeof(HibernatingNoiseHeardHook));
    public static readonly Bracket<global::Enemies.EnemyAI> EnemyTargetInjected = new("GameHooks.EnemyTargetInjected", typeof(EnemyTargetInjectedHook));

    // ── Player lifecycle ───────────────────────────────────────────────────
    public static readonly Bracket<PlayerReceive> PlayerReceived = new("GameHooks.PlayerReceived", typeof(PlayerReceiveHooks));
    public static readonly Bracket<global::PLOC_Downed> PlayerRevived = new("GameHooks.PlayerRevived", typeof(PlayerRevivedHook));
    public static readonly Bracket<global::Dam_SyncedDamageBase> HealthSetReceived = new("GameHooks.HealthSetReceived", typeof(HealthSetReceivedHook));
    public static readonly Bracket<SupplyGift> SupplyGiven = new("GameHooks.SupplyGiven", typeof(SupplyGivenHook));

    // ── Gear & weapons ─────────────────────────────────────────────────────
    public static readonly RayBracket MuzzleRay = new("GameHooks.MuzzleRay", typeof(MuzzleRayHook));
    public static readonly RayBracket AlignedRay = new("GameHooks.AlignedRay", typeof(AlignedRayHook));
    public static readonly Bracket<(global::Gear.MeleeWeaponFirstPerson weapon, global::Gear.MeleeWeaponDamageData data, bool isPush)> MeleeAttackDamage = new("GameHooks.MeleeAttackDamage", typeof(MeleeAttackDamageHook));
    public static readonly Bracket<global::Gear.MWS_Push> PushEntered = new("GameHooks.PushEntered", typeof(PushEnteredHook));
    public static readonly Bracket<global::SentryGunInstance> SentryGearSpawned = new("GameHooks.SentryGearSpawned", typeof(SentryGearSpawnedHook));
    public static readonly Bracket<global::SentryGunInstance> SentryDespawned = new("GameHooks.SentryDespawned", typeof(SentryDespawnedHook));
    public static readonly Bracket<global::SentryGunInstance_Firing_Bullets> SentryFired = new("GameHooks.SentryFired", typeof(SentryFiredHook));
    public static readonly Bracket<SentryCall> SentryLifecycle = new("GameHooks.SentryLifecycle", typeof(SentryLifecycleHook));
    public static readonly Bracket<global::MineDeployerInstance> MineSpawned = new("GameHooks.MineSpawned", typeof(MineSpawnedHook));
    public static readonly Bracket<(global::MineDeployerInstance mine, Player.PlayerAgent picker)> MinePickedUp = new("GameHooks.MinePickedUp", typeof(MinePickedUpHook));
    public static readonly Bracket<ItemSpawn> ItemSpawned = new("GameHooks.ItemSpawned", typeof(ItemSpawnedHook));
    public static readonly Bracket<global::FirstPersonItemHolder> FirstPersonHolderLateUpdate = new("GameHooks.FirstPersonHolderLateUpdate", typeof(FirstPersonHolderLateUpdateHook));
    public static readonly Bracket<global::FPS_Render> FirstPersonRender = new("GameHooks.FirstPersonRender", typeof(FirstPersonRenderHook));
    public static readonly Bracket<Player.PlayerSyncIK> SyncIkSolved = new("GameHooks.SyncIkSolved", typeof(SyncIkSolvedHook));
    public static readonly Bracket<global::ItemEquippable> ReloadAnimationStarted = new("GameHooks.ReloadAnimationStarted", typeof(ReloadAnimationStartedHook));
    public static readonly Bracket<(string message, global::eGameEventChatLogType logType)> GameLogAdded = new("GameHooks.GameLogAdded", typeof(GameLogAddedHook));
    public static readonly Bracket<BulletHitCall> BulletHit = new("GameHooks.BulletHit", typeof(BulletHitHook));
    public static readonly Bracket<global::Gear.BulletWeapon> BulletWeaponWielded = new("GameHooks.BulletWeaponWielded", typeof(BulletWeaponWieldedHook));
    public static readonly Bracket<global::Gear.BulletWeapon> BulletWeaponUnwielded = new("GameHooks.BulletWeaponUnwielded", typeof(BulletWeaponUnwieldedHook));
    public static readonly Bracket<(global::Gear.BulletWeapon weapon, bool state)> MagazineVisibility = new("GameHooks.MagazineVisibility", typeof(MagazineVisibilityHook));
    public static readonly Bracket<global::Gear.BWA_Auto> AutoDryFired = new("GameHooks.AutoDryFired", typeof(AutoDryFiredHook));
    public static readonly Bracket<global::Gear.BWA_Semi> SemiDryFired = new("GameHooks.SemiDryFired", typeof(SemiDryFiredHook));
    public static readonly Bracket<global::Gear.GearPartHolder> GearPartsSpawned = new("GameHooks.GearPartsSpawned", typeof(GearPartsSpawnedHook));
    public static readonly Bracket<global::ItemEquippable> GearSpawnCompleted = new("GameHooks.GearSpawnCompleted", typeof(GearSpawnCompletedHook));
    public static readonly Bracket<global::ItemEquippable> ReloadTriggered = new("GameHooks.ReloadTriggered", typeof(ReloadTriggeredHook));
    public static readonly Bracket<global::ItemEquippable> ReloadDone = new("GameHooks.ReloadDone", typeof(ReloadDoneHook));
    public static readonly Bracket<BackpackDeploy> BackpackDeployed = new("GameHooks.BackpackDeployed", typeof(BackpackDeployedHook));
    public static readonly Bracket<global::Gear.ResourcePackFirstPerson> ResourcePackApplied = new("GameHooks.ResourcePackApplied", typeof(ResourcePackAppliedHook));
    public static readonly Bracket<(global::SentryGunInstance sentry, global::pGearSpawnData spawnData)> SentrySpawned = new("GameHooks.SentrySpawned", typeof(SentrySpawnedHook));
    public static readonly Bracket<global::ItemEquippable> ItemUnwielded = new("GameHooks.ItemUnwielded", typeof(ItemUnwieldedHook));
    public static readonly Bracket<global::Gear.BulletWeaponSynced> SyncedGearSpawnCompleted = new("GameHooks.SyncedGearSpawnCompleted", typeof(SyncedGearSpawnCompletedHook));
    public static readonly Bracket<(global::ItemEquippable item, bool on)> FlashlightSet = new("GameHooks.FlashlightSet", typeof(FlashlightSetHook));
    public static readonly Bracket<global::GlueGun> GlueBurstFired = new("GameHooks.GlueBurstFired", typeof(GlueBurstFiredHook));
    public static readonly Bracket<global::ThrowingWeapon> ThrowableThrown = new("GameHooks.ThrowableThrown", typeof(ThrowableThrownHook));

    // ── Game lifecycle ─────────────────────────────────────────────────────
    public static readonly Bracket<NoCall> LevelCleanup = new("GameHooks.LevelCleanup", typeof(LevelCleanupHook));
    public static readonly Bracket<MarkerSpawn> MarkerSpawned = new("GameHooks.MarkerSpawned", typeof(MarkerSpawnedHook));
    public static readonly Bracket<PrefabBuild> PrefabBuilt = new("GameHooks.PrefabBuilt", typeof(PrefabBuiltHook));
    public static readonly Bracket<SurvivalWaveStart> SurvivalWaveStarted = new("GameHooks.SurvivalWaveStarted", typeof(SurvivalWaveStartedHook));
    public static readonly Bracket<WorldEventCall> WorldEventExecuted = new("GameHooks.WorldEventExecuted", typeof(WorldEventExecutedHook));
    public static readonly Bracket<global::ExpeditionEndState> ExpeditionEnded = new("GameHooks.ExpeditionEnded", typeof(ExpeditionEndedHook));
    public static readonly Bracket<ExpeditionFailedCheck> ExpeditionFailedChecked = new("GameHooks.ExpeditionFailedChecked", typeof(ExpeditionFailedCheckedHook));
    public static readonly Bracket<ExpeditionSuccessResult> ExpeditionSuccessCheck = new("GameHooks.ExpeditionSuccessCheck", typeof(ExpeditionSuccessCheckHook));
    public static readonly Bracket<SNetwork.SNet_Player> PlayerDespawned = new("GameHooks.PlayerDespawned", typeof(PlayerDespawnedHook));

    // ── Expedition ─────────────────────────────────────────────────────────
    public static readonly Bracket<ChainedPuzzles.ChainedPuzzleInstance> ChainedPuzzleInteract = new("GameHooks.ChainedPuzzleInteract", typeof(ChainedPuzzleInteractHook));
    /// <summary>
    /// LocalItemHeld is a LocalItemGate, not a Bracket&lt;T&gt;. Like WieldedSlotBlocked below, it
    /// is built from the same name-and-wrapper pair but exposes its own type's members.
    /// </summary>
    public static readonly LocalItemGate LocalItemHeld = new("GameHooks.LocalItemHeld", typeof(LocalItemHeldHook));
    public static readonly Bracket<GameEventPost> GameEventPosted = new("GameHooks.GameEventPosted", typeof(GameEventPostedHook));
    public static readonly Bracket<Player.pPlayerSpawnData> PlayerReplicationSpawned = new("GameHooks.PlayerReplicationSpawned", typeof(PlayerReplicationSpawnedHook));
    public static readonly Bracket<Player.PlayerReplicationManager> PlayerReplicationDespawned = new("GameHooks.PlayerReplicationDespawned", typeof(PlayerReplicationDespawnedHook));
    public static readonly Bracket<Player.pPlayerSpawnData> PlayerManagerSpawned = new("GameHooks.PlayerManagerSpawned", typeof(PlayerManagerSpawnedHook));
    /// <summary>
    /// Both Func fields are nullable in the tuple, so a subscriber must handle a missing headline
    /// or sub-objective getter before invoking it.
    /// </summary>
    public static readonly Bracket<(global::PUI_GameObjectives objectives, int id, Il2CppSystem.Func<string>? headlineFunc, Il2CppSystem.Func<string>? subObjectiveGetter)> ProgressionObjectiveSet = new("GameHooks.ProgressionObjectiveSet", typeof(ProgressionObjectiveSetHook));
    public static readonly Bracket<(global::PUI_GameObjectives objectives, int id)> ProgressionObjectiveRemoved = new("GameHooks.ProgressionObjectiveRemoved", typeof(ProgressionObjectiveRemovedHook));
    public static readonly Bracket<global::PUI_GameObjectives> ObjectivesCleaned = new("GameHooks.ObjectivesCleaned", typeof(ObjectivesCleanedHook));
    public static readonly Bracket<IntelMessage> SubObjectiveShown = new("GameHooks.SubObjectiveShown", typeof(SubObjectiveShownHook));
    public static readonly Bracket<IntelMessage> PrioritySubObjectiveShown = new("GameHooks.PrioritySubObjectiveShown", typeof(PrioritySubObjectiveShownHook));
    public static readonly Bracket<(CellMenu.CM_ExpeditionWindow window, bool visible, bool inMenuBar)> ExpeditionWindowVisible = new("GameHooks.ExpeditionWindowVisible", typeof(ExpeditionWindowVisibleHook));
    public static readonly Bracket<SNetwork.SNet_SyncManager> MasterMigrationFound = new("GameHooks.MasterMigrationFound", typeof(MasterMigrationFoundHook));
    public static readonly Bracket<SNetwork.SNet_SyncManager> MasterFound = new("GameHooks.MasterFound", typeof(MasterFoundHook));
    public static readonly Bracket<SNetwork.SNet_Player> SessionPlayerAdded = new("GameHooks.SessionPlayerAdded", typeof(SessionPlayerAddedHook));
    public static readonly Bracket<SNetwork.SNet_Player> SessionPlayerRemoved = new("GameHooks.SessionPlayerRemoved", typeof(SessionPlayerRemovedHook));
    public static readonly WieldedSlotGate WieldedSlotBlocked = new("GameHooks.WieldedSlotBlocked", typeof(WieldedSlotBlockedHook));

    // ── Weapon fire ────────────────────────────────────────────────────────
    public static class Fire
    {
        /// <summary>
        /// The fire brackets sit in the nested Fire class and their strings carry the extra Fire
        /// segment. Local and synced weapons, plain and shotgun, each get their own bracket, so a
        /// subscriber wanting several kinds of shot must subscribe to each one.
        /// </summary>
        public static readonly Bracket<global::Gear.BulletWeapon> BulletWeapon = new("GameHooks.Fire.BulletWeapon", typeof(BulletWeaponFireHook));
        public static readonly Bracket<global::Gear.Shotgun> Shotgun = new("GameHooks.Fire.Shotgun", typeof(ShotgunFireHook));
        public static readonly Bracket<global::Gear.BulletWeaponSynced> BulletWeaponSynced = new("GameHooks.Fire.BulletWeaponSynced", typeof(BulletWeaponSyncedFireHook));
        public static readonly Bracket<global::Gear.ShotgunSynced> ShotgunSynced = new("GameHooks.Fire.ShotgunSynced", typeof(ShotgunSyncedFireHook));
    }
}

#endregion

#region Hook wrappers

/// <summary>
/// Harmony finds the target by type and nameof, so renaming EnemyAgent.Setup fails at compile time
/// rather than silently. If the target name were overloaded, the attribute would also need argument
/// types to pick one.
/// </summary>
[HarmonyPatch(typeof(global::Enemies.EnemyAgent), nameof(global::Enemies.EnemyAgent.Setup))]
internal static class EnemySetupHook
{
    /// <summary>
    /// Priority.First puts this prefix ahead of lower-priority prefixes from other patches. That
    /// way subscribers see the call before those patches can alter arguments or skip the original.
    /// </summary>
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static void Before(global::Enemies.EnemyAgent __instance)
    {
        // Only the instance is forwarded. None of Setup's own arguments are captured, so
        // subscribers must read whatever they need from the agent.
        GameHooks.EnemySetup.RunBefore(__instance);
    }
    /// <summary>
    /// Priority 0 runs this postfix after higher-priority postfixes. __runOriginal is false when
    /// some prefix returned false and skipped the game method, and forwarding it lets subscribers
    /// tell a real call from a skipped one.
    /// </summary>
    [HarmonyPostfix, HarmonyPriority(0)]
    private static void After(global::Enemies.EnemyAgent __instance, bool __runOriginal)
    {
        GameHooks.EnemySetup.RunAfter(__instance, __runOriginal);
    }

    /// <summary>
    /// Harmony runs the finalizer after the original and the postfixes. It also receives exceptions
    /// thrown inside prefixes and postfixes, so a subscriber that throws from RunBefore is reported
    /// through RunFaulted as well.
    /// </summary>
    [HarmonyFinalizer, HarmonyPriority(0)]
    private static Exception? Faulted(Exception? __exception, global::Enemies.EnemyAgent __instance)
    {
        // __exception is null on a normal return, so this check keeps RunFaulted to calls that
        // actually failed.
        if (__exception != null) GameHooks.EnemySetup.RunFaulted(__instance, __exception);
        // Returning the same exception makes Harmony rethrow it. Returning null instead would
        // swallow it, and the caller would carry on as if OnDead and its siblings had succeeded.
        return __exception;
    }
}

/// <summary>
/// Same three-phase shape as EnemySetupHook, bound to OnDead. Only the target method and the
/// bracket it reports to differ.
/// </summary>
[HarmonyPatch(typeof(global::Enemies.EnemyAgent), nameof(global::Enemies.EnemyAgent.OnDead))]
internal static class EnemyDeadHook
{
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static void Before(global::Enemies.EnemyAgent __instance)
    {
        GameHooks.EnemyDead.RunBefore(__instance);
    }
    [HarmonyPostfix, HarmonyPriority(0)]
    private static void After(global::Enemies.EnemyAgent __instance, bool __runOriginal)
    {
        // Harmony runs postfixes even when a prefix skipped the original. So this fires after a
        // suppressed death too, and subscribers that rely on the death having happened should
        // check the flag.
        GameHooks.EnemyDead.RunAfter(__instance, __runOriginal);
    }

    [HarmonyFinalizer, HarmonyPriority(0)]
    private static Exception? Faulted(Exception? __exception, global::Enemies.EnemyAgent __instance)
    {
        if (__exception != null) GameHooks.EnemyDead.RunFaulted(__instance, __exception);
        return __exception;
    }
}

/// <summary>
/// Binds to OnDeSpawn as spelled on EnemyAgent. EnemySync's hook further down uses OnDespawn, and
/// nameof ties each wrapper to its member exactly as declared.
/// </summary>
[HarmonyPatch(typeof(global::Enemies.EnemyAgent), nameof(global::Enemies.EnemyAgent.OnDeSpawn))]
internal static class EnemyDespawnedHook
{
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static void Before(global::Enemies.EnemyAgent __instance)
    {
        // Subscribers run here before the despawn body, while the agent has not yet been changed
        // by it.
        GameHooks.EnemyDespawned.RunBefore(__instance);
    }
    [HarmonyPostfix, HarmonyPriority(0)]
    private static void After(global::Enemies.EnemyAgent __instance, bool __runOriginal)
    {
        GameHooks.EnemyDespawned.RunAfter(__instance, __runOriginal);
    }

    [HarmonyFinalizer, HarmonyPriority(0)]
    private static Exception? Faulted(Exception? __exception, global::Enemies.EnemyAgent __instance)
    {
        if (__exception != null) GameHooks.EnemyDespawned.RunFaulted(__instance, __exception);
        return __exception;
    }
}

[HarmonyPatch(typeof(global::Enemies.EnemyAgent), nameof(global::Enemies.EnemyAgent.OnDestroy))]
internal static class EnemyDestroyedHook
{
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static void Before(global::Enemies.EnemyAgent __instance)
    {
        GameHooks.EnemyDestroyed.RunBefore(__instance);
    }
    [HarmonyPostfix, HarmonyPriority(0)]
    private static void After(global::Enemies.EnemyAgent __instance, bool __runOriginal)
    {
        GameHooks.EnemyDestroyed.RunAfter(__instance, __runOriginal);
    }

    [HarmonyFinalizer, HarmonyPriority(0)]
    private static Exception? Faulted(Exception? __exception, global::Enemies.EnemyAgent __instance)
    {
        if (__exception != null) GameHooks.EnemyDestroyed.RunFaulted(__instance, __exception);
        return __exception;
    }
}

/// <summary>
/// ModeChange's arguments are not captured, so subscribers only get the EnemyAI. Whether any new
/// mode is visible on it depends on whether they run in the before or the after phase.
/// </summary>
[HarmonyPatch(typeof(global::Enemies.EnemyAI), nameof(global::Enemies.EnemyAI.ModeChange))]
internal static class EnemyModeChangedHook
{
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static void Before(global::Enemies.EnemyAI __instance)
    {
        GameHooks.EnemyModeChanged.RunBefore(__instance);
    }
    [HarmonyPostfix, HarmonyPriority(0)]
    private static void After(global::Enemies.EnemyAI __instance, bool __runOriginal)
    {
        GameHooks.EnemyModeChanged.RunAfter(__instance, __runOriginal);
    }

    [HarmonyFinalizer, HarmonyPriority(0)]
    private static Exception? Faulted(Exception? __exception, global::Enemies.EnemyAI __instance)
    {
        if (__exception != null) GameHooks.EnemyModeChanged.RunFaulted(__instance, __exception);
        return __exception;
    }
}

/// <summary>
/// The spawnData argument is captured by declaring a parameter with the same name, because Harmony
/// matches injected arguments by name. A rename of the game's parameter therefore breaks the patch
/// at runtime, not at compile time.
/// </summary>
[HarmonyPatch(typeof(global::Enemies.EnemySync), nameof(global::Enemies.EnemySync.OnSpawn))]
internal static class EnemySyncSpawnedHook
{
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static void Before(global::Enemies.EnemySync __instance, global::Enemies.pEnemySpawnData spawnData)
    {
        // The tuple is a new value built from the arguments, so edits subscribers make to it do
        // not reach the game's spawnData. Each phase rebuilds it the same way.
        GameHooks.EnemySyncSpawned.RunBefore((__instance, spawnData));
    }
    [HarmonyPostfix, HarmonyPriority(0)]
    private static void After(global::Enemies.EnemySync __instance, global::Enemies.pEnemySpawnData spawnData, bool __runOriginal)
    {
        GameHooks.EnemySyncSpawned.RunAfter((__instance, spawnData), __runOriginal);
    }

    /// <summary>
    /// The finalizer also declares spawnData, so fault subscribers get the same tuple shape as the
    /// before and after phases.
    /// </summary>
    [HarmonyFinalizer, HarmonyPriority(0)]
    private static Exception? Faulted(Exception? __exception, global::Enemies.EnemySync __instance, global::Enemies.pEnemySpawnData spawnData)
    {
        if (__exception != null) GameHooks.EnemySyncSpawned.RunFaulted((__instance, spawnData), __exception);
        return __exception;
    }
}

[HarmonyPatch(typeof(global::Enemies.EnemySync), nameof(global::Enemies.EnemySync.OnDespawn))]
internal static class EnemySyncDespawnedHook
{
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static void Before(global::Enemies.EnemySync __instance)
    {
        GameHooks.EnemySyncDespawned.RunBefore(__instance);
    }
    [HarmonyPostfix, HarmonyPriority(0)]
    private static void After(global::Enemies.EnemySync __instance, bool __runOriginal)
    {
        // The EnemySync passed here is the same instance the prefix saw. Only the __runOriginal
        // flag tells subscribers whether the despawn body actually ran.
        GameHooks.EnemySyncDespawned.RunAfter(__instance, __runOriginal);
    }

    [HarmonyFinalizer, HarmonyPriority(0)]
    private static Exception? Faulted(Exception? __exception, global::Enemies.EnemySync __instance)
    {
        if (__exception != null) GameHooks.EnemySyncDespawned.RunFaulted(__instance, __exception);
        return __exception;
    }
}

/// <summary>
/// Unlike the wrappers above, this one lets subscribers change the game call. The target also
/// returns a bool, which the postfix records on the shared call object.
/// </summary>
[HarmonyPatch(typeof(global::Dam_EnemyDamageBase), nameof(global::Dam_EnemyDamageBase.ProcessReceivedDamage))]
internal static class EnemyDamageReceivedHook
{
    /// <summary>
    /// The parameters mirror ProcessReceivedDamage by name. damage is ref so the prefix can
    /// overwrite the value the original reads. __state is Harmony's per-call slot: written here, it
    /// is handed to After and Faulted in this same class.
    /// </summary>
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static void Before(
        global::Dam_EnemyDamageBase __instance,
        ref float damage,
        Agents.Agent damageSource,
        Vector3 position,
        Vector3 direction,
        global::ES_HitreactType hitreact,
        bool tryForceHitreact,
        int limbID,
        float staggerDamageMulti,
        global::DamageNoiseLevel damageNoiseLevel,
        uint gearCategoryId,
        out EnemyDamageCall __state)
    {
        // Every argument is copied into one EnemyDamageCall, so subscribers in all three phases
        // work from a single object for this call.
        __state = new EnemyDamageCall(
            __instance, damage, damageSource, position, direction,
            hitreact, tryForceHitreact, limbID, staggerDamageMulti,
            damageNoiseLevel, gearCategoryId);

        // Subscribers run before the write-back below, so whichever value of Damage the last
        // subscriber left is what the game receives.
        GameHooks.EnemyDamageReceived.RunBefore(__state);

        // Only Damage is copied back, because it is the only ref parameter. Changes to other
        // fields of the call object stay on it and never reach the game. Example: the game passes
        // 10, a subscriber sets Damage to 25, and ProcessReceivedDamage runs with 25.
        damage = __state.Damage;
    }

    /// <summary>
    /// The postfix takes no original arguments, only the shared __state. So it reports damage as
    /// edited by subscribers, which need not match what the game first passed.
    /// </summary>
    [HarmonyPostfix, HarmonyPriority(0)]
    private static void After(EnemyDamageCall __state, bool __result, bool __runOriginal)
    {
        // __result is ProcessReceivedDamage's bool return, stored as Applied before
        // after-subscribers run. If a prefix skipped the original, it holds whatever value other
        // prefixes set, and false when none did.
        __state.Applied = __result;
        GameHooks.EnemyDamageReceived.RunAfter(__state, __runOriginal);
    }

    /// <summary>
    /// Takes the same __state, so fault subscribers see the call, including any damage edits made
    /// before it failed.
    /// </summary>
    [HarmonyFinalizer, HarmonyPriority(0)]
    private static Exception? Faulted(Exception? __exception, EnemyDamageCall __state)
    {
        if (__exception != null) GameHooks.EnemyDamageReceived.RunFaulted(__state, __exception);
        // The exception goes on unchanged after subscribers are told, so the damage call still
        // fails for its caller.
        return __exception;
    }
}
#endregion
