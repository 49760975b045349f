/*
 * Declares the static fields through which patch classes report game events. Each field pairs a
 * name string with a hook class type, in the way EnemySetupHook is paired with EnemySetup. A hook
 * class passes its field's RunBefore, RunAfter and RunFaulted a payload of that field's type
 * argument. The payload is either one game object or a value tuple of the instance and the hooked
 * method's arguments. The fields are static readonly, so their initializers run in declaration
 * order before any field is first read, and they are never reassigned. Most fields are Bracket<T>.
 * MuzzleRay and AlignedRay are RayBracket, and LocalItemHeld and WieldedSlotBlocked use their own
 * gate types.
 */
namespace ForgeCore;

using Agents;
using ChainedPuzzles;
using CellMenu;
using Enemies;
using GameData;
using Gear;
using LevelGeneration;
using Player;
using SNetwork;
using UnityEngine;

public static class GameHooks
{
    /// <summary>
    /// Each name string repeats the field's qualified name as a literal, so renaming a field leaves
    /// the string unchanged unless both are edited together. EnemyAgent is the type argument
    /// because EnemySetupHook passes __instance from EnemyAgent.Setup directly to all three Run
    /// calls.
    /// </summary>
    public static readonly Bracket<EnemyAgent> EnemySetup = new("GameHooks.EnemySetup", typeof(EnemySetupHook));
    public static readonly Bracket<EnemyAgent> EnemyDead = new("GameHooks.EnemyDead", typeof(EnemyDeadHook));
    public static readonly Bracket<EnemyAgent> EnemyDespawned = new("GameHooks.EnemyDespawned", typeof(EnemyDespawnedHook));
    public static readonly Bracket<EnemyAgent> EnemyDestroyed = new("GameHooks.EnemyDestroyed", typeof(EnemyDestroyedHook));
    /// <summary>
    /// Typed EnemyAI rather than EnemyAgent because EnemyModeChangedHook patches EnemyAI.ModeChange
    /// and forwards that instance.
    /// </summary>
    public static readonly Bracket<EnemyAI> EnemyModeChanged = new("GameHooks.EnemyModeChanged", typeof(EnemyModeChangedHook));

    /// <summary>
    /// A tuple payload bundles the instance with the hooked method's arguments.
    /// EnemySyncSpawnedHook builds (__instance, spawnData) without element names, which is valid
    /// because names such as sync and spawnData are not part of the tuple type; only order and
    /// element types are. Swapping the two elements fails to compile, since their types differ.
    /// </summary>
    public static readonly Bracket<(EnemySync sync, pEnemySpawnData spawnData)> EnemySyncSpawned = new("GameHooks.EnemySyncSpawned", typeof(EnemySyncSpawnedHook));
    public static readonly Bracket<EnemySync> EnemySyncDespawned = new("GameHooks.EnemySyncDespawned", typeof(EnemySyncDespawnedHook));
    public static readonly Bracket<EnemyDamageCall> EnemyDamageReceived = new("GameHooks.EnemyDamageReceived", typeof(EnemyDamageReceivedHook));
    public static readonly Bracket<Dam_EnemyDamageLimb> EnemyLimbDestroyed = new("GameHooks.EnemyLimbDestroyed", typeof(EnemyLimbDestroyedHook));
    public static readonly Bracket<Dam_EnemyDamageLimb_Custom> EnemyCustomLimbDestroyed = new("GameHooks.EnemyCustomLimbDestroyed", typeof(EnemyCustomLimbDestroyedHook));
    public static readonly Bracket<Dam_PlayerDamageLocal> LocalPlayerDied = new("GameHooks.LocalPlayerDied", typeof(LocalPlayerDiedHook));

    /// <summary>
    /// These three share Dam_EnemyDamageBase as their first element and differ in what follows.
    /// Bullet hits carry pBulletDamageData and melee hits carry pFullDamageData. EnemyHitSent
    /// carries an Agent, a Vector3 position and a float damageAmount, and a hook must fill them in
    /// that order.
    /// </summary>
    public static readonly Bracket<(Dam_EnemyDamageBase damBase, pBulletDamageData data)> EnemyBulletReceived = new("GameHooks.EnemyBulletReceived", typeof(EnemyBulletReceivedHook));
    public static readonly Bracket<(Dam_EnemyDamageBase damBase, pFullDamageData data)> EnemyMeleeReceived = new("GameHooks.EnemyMeleeReceived", typeof(EnemyMeleeReceivedHook));
    public static readonly Bracket<(Dam_EnemyDamageBase damBase, Agent sourceTarget, Vector3 position, float damageAmount)> EnemyHitSent = new("GameHooks.EnemyHitSent", typeof(EnemyHitSentHook));

    /// <summary>
    /// Each world-state payload pairs the changing object with its state. PuzzleState carries the
    /// new state before the old one, and PickupItemState carries state before oldState, so
    /// positional tuples must follow those orders. The reactor's second state element is named
    /// refSate, and that is the name to read it by.
    /// </summary>
    public static readonly Bracket<(LG_WeakDoor door, pDoorState newState)> WeakDoorState = new("GameHooks.WeakDoorState", typeof(WeakDoorStateHook));
    public static readonly Bracket<(LG_WardenObjective_Reactor reactor, pReactorState state, pReactorState refSate, bool isReSync)> ReactorState = new("GameHooks.ReactorState", typeof(ReactorStateHook));
    public static readonly Bracket<ReactorMessageCall> ReactorMessage = new("GameHooks.ReactorMessage", typeof(ReactorMessageHook));
    public static readonly Bracket<(ChainedPuzzleInstance instance, pChainedPuzzleState newState, pChainedPuzzleState oldState)> PuzzleState = new("GameHooks.PuzzleState", typeof(PuzzleStateHook));
    public static readonly Bracket<(LG_ResourceContainer_Sync sync, pResourceContainerItemState setState)> ResourceContainerState = new("GameHooks.ResourceContainerState", typeof(ResourceContainerStateHook));
    public static readonly Bracket<(LG_PowerGenerator_Core core, pPowerGeneratorState state)> GeneratorState = new("GameHooks.GeneratorState", typeof(GeneratorStateHook));
    public static readonly Bracket<(LG_PickupItem_Sync sync, pPickupItemState state, pPickupItemState oldState, bool isRecall)> PickupItemState = new("GameHooks.PickupItemState", typeof(PickupItemStateHook));
    /// <summary>
    /// TerminalCommand keeps the interpreter, the TERM_Command and the input string in one payload,
    /// so a listener needs no second lookup to see which command ran.
    /// </summary>
    public static readonly Bracket<(LG_ComputerTerminalCommandInterpreter interpreter, TERM_Command cmd, string inputLine)> TerminalCommand = new("GameHooks.TerminalCommand", typeof(TerminalCommandHook));

    public static readonly Bracket<NM_NoiseData> NoiseMade = new("GameHooks.NoiseMade", typeof(NoiseMadeHook));
    public static readonly Bracket<Enemies.ES_ScoutScream> ScoutScreamActivated = new("GameHooks.ScoutScreamActivated", typeof(ScoutScreamActivatedHook));
    public static readonly Bracket<ES_ScoutDetection> ScoutDetectionEntered = new("GameHooks.ScoutDetectionEntered", typeof(ScoutDetectionEnteredHook));

    /// <summary>
    /// EnemyExplosionReceived has the same shape as the bullet and melee brackets,
    /// Dam_EnemyDamageBase first, followed by pExplosionDamageData.
    /// </summary>
    public static readonly Bracket<(Dam_EnemyDamageBase damBase, pExplosionDamageData data)> EnemyExplosionReceived = new("GameHooks.EnemyExplosionReceived", typeof(EnemyExplosionReceivedHook));
    public static readonly Bracket<SurvivalWave> WaveStopped = new("GameHooks.WaveStopped", typeof(WaveStoppedHook));

    /// <summary>
    /// EnemyAttackStarted carries the attack state with a Vector3 hitPosition and an int
    /// voteNeeded.
    /// </summary>
    public static readonly Bracket<(ES_EnemyAttackBase instance, Vector3 hitPosition, int voteNeeded)> EnemyAttackStarted = new("GameHooks.EnemyAttackStarted", typeof(EnemyAttackStartedHook));
    public static readonly Bracket<ES_Hitreact> EnemyHitreacted = new("GameHooks.EnemyHitreacted", typeof(EnemyHitreactedHook));
    public static readonly Bracket<(Animator animator, int hash)> AnimatorCrossFaded = new("GameHooks.AnimatorCrossFaded", typeof(AnimatorCrossFadedHook));
    /// <summary>
    /// Both wake-up brackets start with ES_HibernateWakeUp but carry different argument lists, so
    /// each needs its own tuple type and field. sourcePlayer is an int element, not a player
    /// object.
    /// </summary>
    public static readonly Bracket<(ES_HibernateWakeUp instance, float detectionDist, float hitDist, bool hitLight)> HibernateWakeActivated = new("GameHooks.HibernateWakeActivated", typeof(HibernateWakeActivatedHook));
    public static readonly Bracket<(ES_HibernateWakeUp instance, bool damaged, int sourcePlayer, float damage, bool hitLight)> HibernateWakeupStarted = new("GameHooks.HibernateWakeupStarted", typeof(HibernateWakeupStartedHook));
    public static readonly Bracket<ES_Hibernate> HibernateDetectionStarted = new("GameHooks.HibernateDetectionStarted", typeof(HibernateDetectionStartedHook));
    public static readonly Bracket<ES_Hibernate> HibernateDetectionEnded = new("GameHooks.HibernateDetectionEnded", typeof(HibernateDetectionEndedHook));
    /// <summary>
    /// HibernatingNoiseHeard reuses NM_NoiseData, the same type NoiseMade carries alone, and adds
    /// the float distance at which the noise reached the hibernating enemy.
    /// </summary>
    public static readonly Bracket<(EB_Hibernating instance, NM_NoiseData noise, float noiseDist)> HibernatingNoiseHeard = new("GameHooks.HibernatingNoiseHeard", typeof(HibernatingNoiseHeardHook));
    public static readonly Bracket<EnemyAI> EnemyTargetInjected = new("GameHooks.EnemyTargetInjected", typeof(EnemyTargetInjectedHook));
    public static readonly Bracket<ES_Scream> EnemyScreamStarted = new("GameHooks.EnemyScreamStarted", typeof(EnemyScreamStartedHook));
    public static readonly Bracket<ES_Scream> EnemyScreamed = new("GameHooks.EnemyScreamed", typeof(EnemyScreamedHook));

    /// <summary>
    /// PlayerReceived points at PlayerReceiveHooks, the only hook class here named in the plural,
    /// and typeof must match that spelling.
    /// </summary>
    public static readonly Bracket<PlayerReceive> PlayerReceived = new("GameHooks.PlayerReceived", typeof(PlayerReceiveHooks));
    public static readonly Bracket<PLOC_Downed> PlayerRevived = new("GameHooks.PlayerRevived", typeof(PlayerRevivedHook));
    public static readonly Bracket<Dam_SyncedDamageBase> HealthSetReceived = new("GameHooks.HealthSetReceived", typeof(HealthSetReceivedHook));
    public static readonly Bracket<SupplyGift> SupplyGiven = new("GameHooks.SupplyGiven", typeof(SupplyGivenHook));

    /// <summary>
    /// MuzzleRay and AlignedRay are declared as RayBracket rather than Bracket&lt;T&gt;, but they
    /// take the same name-and-type constructor arguments.
    /// </summary>
    public static readonly RayBracket MuzzleRay = new("GameHooks.MuzzleRay", typeof(MuzzleRayHook));
    public static readonly RayBracket AlignedRay = new("GameHooks.AlignedRay", typeof(AlignedRayHook));
    /// <summary>
    /// The tuple carries the melee weapon, its MeleeWeaponDamageData and a bool named x3.
    /// </summary>
    public static readonly Bracket<(MeleeWeaponFirstPerson weapon, MeleeWeaponDamageData data, bool x3)> MeleeAttackDamage = new("GameHooks.MeleeAttackDamage", typeof(MeleeAttackDamageHook));
    public static readonly Bracket<MWS_Push> PushEntered = new("GameHooks.PushEntered", typeof(PushEnteredHook));

    /// <summary>
    /// Three sentry fields use three payload types: the firing component here, SentryCall for
    /// SentryLifecycle, and a (SentryGunInstance, pGearSpawnData) tuple for SentrySpawned further
    /// down.
    /// </summary>
    public static readonly Bracket<SentryGunInstance_Firing_Bullets> SentryFired = new("GameHooks.SentryFired", typeof(SentryFiredHook));
    public static readonly Bracket<SentryCall> SentryLifecycle = new("GameHooks.SentryLifecycle", typeof(SentryLifecycleHook));

    public static readonly Bracket<MineDeployerInstance> MineSpawned = new("GameHooks.MineSpawned", typeof(MineSpawnedHook));
    /// <summary>
    /// MinePickedUp pairs the mine with the PlayerAgent involved, while MineSpawned carries the
    /// mine alone.
    /// </summary>
    public static readonly Bracket<(MineDeployerInstance mine, PlayerAgent player)> MinePickedUp = new("GameHooks.MinePickedUp", typeof(MinePickedUpHook));
    public static readonly Bracket<ItemSpawn> ItemSpawned = new("GameHooks.ItemSpawned", typeof(ItemSpawnedHook));

    public static readonly Bracket<FirstPersonItemHolder> FirstPersonHolderLateUpdate = new("GameHooks.FirstPersonHolderLateUpdate", typeof(FirstPersonHolderLateUpdateHook));
    public static readonly Bracket<FPS_Render> FirstPersonRender = new("GameHooks.FirstPersonRender", typeof(FirstPersonRenderHook));
    public static readonly Bracket<PlayerSyncIK> SyncIkSolved = new("GameHooks.SyncIkSolved", typeof(SyncIkSolvedHook));
    /// <summary>
    /// GameLogAdded carries the text together with its eGameEventChatLogType, so a listener can
    /// filter by type without parsing the text.
    /// </summary>
    public static readonly Bracket<(string text, eGameEventChatLogType type)> GameLogAdded = new("GameHooks.GameLogAdded", typeof(GameLogAddedHook));

    public static readonly Bracket<BulletHitCall> BulletHit = new("GameHooks.BulletHit", typeof(BulletHitHook));
    /// <summary>
    /// BulletWeaponWielded and BulletWeaponUnwielded share the BulletWeapon payload type but have
    /// separate fields and hook classes, so the two events stay distinct.
    /// </summary>
    public static readonly Bracket<BulletWeapon> BulletWeaponWielded = new("GameHooks.BulletWeaponWielded", typeof(BulletWeaponWieldedHook));
    public static readonly Bracket<BulletWeapon> BulletWeaponUnwielded = new("GameHooks.BulletWeaponUnwielded", typeof(BulletWeaponUnwieldedHook));
    public static readonly Bracket<(BulletWeapon weapon, bool visible)> MagazineVisibility = new("GameHooks.MagazineVisibility", typeof(MagazineVisibilityHook));
    public static readonly Bracket<BWA_Auto> AutoDryFired = new("GameHooks.AutoDryFired", typeof(AutoDryFiredHook));
    public static readonly Bracket<BWA_Semi> SemiDryFired = new("GameHooks.SemiDryFired", typeof(SemiDryFiredHook));

    public static readonly Bracket<GearPartHolder> GearPartsSpawned = new("GameHooks.GearPartsSpawned", typeof(GearPartsSpawnedHook));
    public static readonly Bracket<ItemEquippable> GearSpawnCompleted = new("GameHooks.GearSpawnCompleted", typeof(GearSpawnCompletedHook));
    /// <summary>
    /// ReloadTriggered and ReloadDone both carry ItemEquippable, so only the field a listener uses
    /// tells the two reload points apart.
    /// </summary>
    public static readonly Bracket<ItemEquippable> ReloadTriggered = new("GameHooks.ReloadTriggered", typeof(ReloadTriggeredHook));
    public static readonly Bracket<ItemEquippable> ReloadDone = new("GameHooks.ReloadDone", typeof(ReloadDoneHook));
    public static readonly Bracket<BackpackDeploy> BackpackDeployed = new("GameHooks.BackpackDeployed", typeof(BackpackDeployedHook));
    public static readonly Bracket<ResourcePackFirstPerson> ResourcePackApplied = new("GameHooks.ResourcePackApplied", typeof(ResourcePackAppliedHook));
    public static readonly Bracket<(SentryGunInstance sentry, pGearSpawnData spawnData)> SentrySpawned = new("GameHooks.SentrySpawned", typeof(SentrySpawnedHook));
    public static readonly Bracket<ItemEquippable> ItemUnwielded = new("GameHooks.ItemUnwielded", typeof(ItemUnwieldedHook));
    public static readonly Bracket<BulletWeaponSynced> SyncedGearSpawnCompleted = new("GameHooks.SyncedGearSpawnCompleted", typeof(SyncedGearSpawnCompletedHook));
    /// <summary>
    /// FlashlightSet carries the item and a bool named on, packed in that order.
    /// </summary>
    public static readonly Bracket<(ItemEquippable item, bool on)> FlashlightSet = new("GameHooks.FlashlightSet", typeof(FlashlightSetHook));

    public static readonly Bracket<GlueGun> GlueBurstFired = new("GameHooks.GlueBurstFired", typeof(GlueBurstFiredHook));
    public static readonly Bracket<ThrowingWeapon> ThrowableThrown = new("GameHooks.ThrowableThrown", typeof(ThrowableThrownHook));

    public static readonly Bracket<NoCall> LevelCleanup = new("GameHooks.LevelCleanup", typeof(LevelCleanupHook));

    public static readonly Bracket<MarkerSpawn> MarkerSpawned = new("GameHooks.MarkerSpawned", typeof(MarkerSpawnedHook));
    public static readonly Bracket<PrefabBuild> PrefabBuilt = new("GameHooks.PrefabBuilt", typeof(PrefabBuiltHook));
    public static readonly Bracket<SurvivalWaveStart> SurvivalWaveStarted = new("GameHooks.SurvivalWaveStarted", typeof(SurvivalWaveStartedHook));
    public static readonly Bracket<WorldEventCall> WorldEventExecuted = new("GameHooks.WorldEventExecuted", typeof(WorldEventExecutedHook));

    /// <summary>
    /// The expedition fields each use a dedicated payload type. PlayerDespawned carries an
    /// SNet_Player, the same type the session add and remove brackets carry.
    /// </summary>
    public static readonly Bracket<ExpeditionEndState> ExpeditionEnded = new("GameHooks.ExpeditionEnded", typeof(ExpeditionEndedHook));
    public static readonly Bracket<ExpeditionFailedCheck> ExpeditionFailedChecked = new("GameHooks.ExpeditionFailedChecked", typeof(ExpeditionFailedCheckedHook));
    public static readonly Bracket<ExpeditionSuccessResult> ExpeditionSuccessCheck = new("GameHooks.ExpeditionSuccessCheck", typeof(ExpeditionSuccessCheckHook));
    public static readonly Bracket<SNet_Player> PlayerDespawned = new("GameHooks.PlayerDespawned", typeof(PlayerDespawnedHook));

    public static readonly Bracket<ChainedPuzzleInstance> ChainedPuzzleInteract = new("GameHooks.ChainedPuzzleInteract", typeof(ChainedPuzzleInteractHook));

    /// <summary>
    /// LocalItemHeld is a LocalItemGate, not a Bracket&lt;T&gt;, and is built from the same
    /// name-and-type pair.
    /// </summary>
    public static readonly LocalItemGate LocalItemHeld = new("GameHooks.LocalItemHeld", typeof(LocalItemHeldHook));
    public static readonly Bracket<GameEventPost> GameEventPosted = new("GameHooks.GameEventPosted", typeof(GameEventPostedHook));

    /// <summary>
    /// PlayerReplicationSpawned and PlayerManagerSpawned both carry pPlayerSpawnData but point at
    /// different hook classes, so the same spawn data can be reported from two places.
    /// </summary>
    public static readonly Bracket<pPlayerSpawnData> PlayerReplicationSpawned = new("GameHooks.PlayerReplicationSpawned", typeof(PlayerReplicationSpawnedHook));
    public static readonly Bracket<PlayerReplicationManager> PlayerReplicationDespawned = new("GameHooks.PlayerReplicationDespawned", typeof(PlayerReplicationDespawnedHook));
    public static readonly Bracket<pPlayerSpawnData> PlayerManagerSpawned = new("GameHooks.PlayerManagerSpawned", typeof(PlayerManagerSpawnedHook));
    /// <summary>
    /// The header and body delegates are written as Il2CppSystem.Func&lt;string&gt;, so the tuple
    /// holds those delegate types rather than System.Func&lt;string&gt;. The int index must match
    /// the one ProgressionObjectiveRemoved uses for the same objective.
    /// </summary>
    public static readonly Bracket<(PUI_GameObjectives gameObjectives, int index, Il2CppSystem.Func<string> headerFunc, Il2CppSystem.Func<string> bodyFunc)> ProgressionObjectiveSet = new("GameHooks.ProgressionObjectiveSet", typeof(ProgressionObjectiveSetHook));
    public static readonly Bracket<(PUI_GameObjectives gameObjectives, int index)> ProgressionObjectiveRemoved = new("GameHooks.ProgressionObjectiveRemoved", typeof(ProgressionObjectiveRemovedHook));
    public static readonly Bracket<PUI_GameObjectives> ObjectivesCleaned = new("GameHooks.ObjectivesCleaned", typeof(ObjectivesCleanedHook));
    public static readonly Bracket<IntelMessage> SubObjectiveShown = new("GameHooks.SubObjectiveShown", typeof(SubObjectiveShownHook));
    public static readonly Bracket<IntelMessage> PrioritySubObjectiveShown = new("GameHooks.PrioritySubObjectiveShown", typeof(PrioritySubObjectiveShownHook));
    public static readonly Bracket<(CM_ExpeditionWindow window, bool instant, bool success)> ExpeditionWindowVisible = new("GameHooks.ExpeditionWindowVisible", typeof(ExpeditionWindowVisibleHook));

    /// <summary>
    /// MasterMigrationFound and MasterFound both carry SNet_SyncManager. WieldedSlotBlocked, like
    /// LocalItemHeld, uses a dedicated gate type.
    /// </summary>
    public static readonly Bracket<SNet_SyncManager> MasterMigrationFound = new("GameHooks.MasterMigrationFound", typeof(MasterMigrationFoundHook));
    public static readonly Bracket<SNet_SyncManager> MasterFound = new("GameHooks.MasterFound", typeof(MasterFoundHook));
    public static readonly Bracket<SNet_Player> SessionPlayerAdded = new("GameHooks.SessionPlayerAdded", typeof(SessionPlayerAddedHook));
    public static readonly Bracket<SNet_Player> SessionPlayerRemoved = new("GameHooks.SessionPlayerRemoved", typeof(SessionPlayerRemovedHook));
    public static readonly WieldedSlotGate WieldedSlotBlocked = new("GameHooks.WieldedSlotBlocked", typeof(WieldedSlotBlockedHook));

    /// <summary>
    /// These fields are reached as GameHooks.Fire.BulletWeapon and so on. Each field shares its
    /// name with its payload type, so code added inside Fire that uses one of those names as a
    /// value gets the field, while type positions still resolve to the weapon types.
    /// </summary>
    public static class Fire
    {
        public static readonly Bracket<BulletWeapon> BulletWeapon = new("GameHooks.Fire.BulletWeapon", typeof(BulletWeaponFireHook));
        public static readonly Bracket<Shotgun> Shotgun = new("GameHooks.Fire.Shotgun", typeof(ShotgunFireHook));
        public static readonly Bracket<BulletWeaponSynced> BulletWeaponSynced = new("GameHooks.Fire.BulletWeaponSynced", typeof(BulletWeaponSyncedFireHook));
        public static readonly Bracket<ShotgunSynced> ShotgunSynced = new("GameHooks.Fire.ShotgunSynced", typeof(ShotgunSyncedFireHook));
    }
}
