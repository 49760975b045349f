namespace ForgeCore;

/// <summary>
/// The names of the extension modules.
/// </summary>
internal static class Modules
{
    /// <summary>The patch that opens, fills and takes back the game's special weapon slot.</summary>
    internal const string SpecialSlot = "Gear.SpecialSlot";

    /// <summary>The patch that replaces the game's reload time so a script loader also changes how long every weapon takes to reload.</summary>
    internal const string GearReload = "Gear.Reload";

    /// <summary>The patches on the game's carried gear list and on which gear a player may choose.</summary>
    internal const string GearOffers = "Gear.Offers";

    /// <summary>The patch on the game's gear part spawner, hiding parts a mod replaced.</summary>
    internal const string GearParts = "Gear.Parts";

    /// <summary>The patch through which a mod scales how far each player's movement noise carries.</summary>
    internal const string PlayerNoise = "PlayerNoise";

    /// <summary>The patch through which a mod changes a player's damage and infection of a hit.</summary>
    internal const string PlayerHits = "PlayerHits";

    /// <summary>The patch through which a mod changes a player's walking speed.</summary>
    internal const string PlayerWalk = "PlayerStats.Walk";

    /// <summary>The patch through which a mod changes the effect of a player's jump button press.</summary>
    internal const string PlayerJump = "PlayerStats.Jump";

    /// <summary>The patch through which a mod changes how fast a rising player falls back.</summary>
    internal const string PlayerRise = "PlayerStats.Rise";

    /// <summary>The patch through which a mod changes how much stamina an action takes.</summary>
    internal const string PlayerStamina = "PlayerStats.Stamina";

    /// <summary>The patch through which a mod changes how long a player is flinched when hit.</summary>
    internal const string PlayerFlinch = "PlayerStats.Flinch";

    /// <summary>The patch on the game's language setting, reporting a change.</summary>
    internal const string Language = "GameEvents.Language";

    /// <summary>The patches on the game's choice of the active expedition, on the host and on each client.</summary>
    internal const string ExpeditionSelected = "GameEvents.ExpeditionSelected";

    /// <summary>The patch on the game's item spawn path, reporting every spawned item.</summary>
    internal const string ItemSpawned = "Items.Spawned";

    /// <summary>The counting of dropped network messages: aimed at a replication slot the host no longer has, and received after the channel is gone.</summary>
    internal const string ReplicationMisses = "Net.ReplicationMisses";

    /// <summary>The patch on the game's maintenance of what each player faces and aims at, holding a puppet still between updates.</summary>
    public const string PuppetMovement = "Puppets.MovementHold";

    /// <summary>The patches on the game's own firing of an enemy's projectile and tentacle attacks, held off while a sleeping copy is a puppet.</summary>
    internal const string PuppetAttack = "Puppets.AttackHold";

    /// <summary>The patch on the game's timed hold point switching on, held off while the point stays shut.</summary>
    internal const string HoldPointShut = "HoldPoint.Shut";

    /// <summary>The patch on reading which zone a spot radius belongs to, answering that the spot belongs to every matching zone.</summary>
    internal const string StackedVolumes = "Level.StackedVolumes";

    /// <summary>The patches on the game's gates over the three interactions a player makes.</summary>
    internal const string InteractionSwitches = "InputLease.Interactions";

    /// <summary>The patch on the message in which a finished level's awards arrive, held while anything is still being counted.</summary>
    internal const string Progression = "Progression";

    /// <summary>
    /// Every module ForgeCore offers to other mods, with what it is for.
    /// </summary>
    internal static readonly (string Type, string Purpose)[] Public =
    [
        ("Assets", "Loads asset bundles (each file once, reused afterwards, or over several frames for a caller that unloads), returns assets and shader bytes; a bad bundle or a missing asset fails explicitly and is logged."),
        ("Log", "A log source per mod ID; only errors are written, the same error once with counts at 1, 10 and 100; formats a number or a position for a message."),
        ("Settings", "Binds BepInEx configuration entries per mod ID and tells the mod when one changes at run time."),
        ("Pool", "A fixed-capacity object pool that prewarms on demand and allocates nothing on take or return."),
        ("Net", "Per-mod network channels with automatic message-format fingerprints (a mismatching player is refused on both sides), reliable or droppable delivery, host broadcast, point to point, per-player lobby data and late-join resend."),
        ("Store", "Local progress as one JSON file per mod; a file that cannot be read is reported and never overwritten."),
        ("InputLease", "Takes over game input actions for the local player; leases stack and are released at level cleanup and when the player goes down."),
        ("GameEvents", "Main-thread events for host change, text language, end of a level, checkpoint reload, the local player going down, the lobby opening or closing and the expedition being chosen (host and clients)."),
        ("Enemies", "Tracks live enemies, queries nearby enemies (also only those in sight, with their aim point), reads the four alert levels, requests enemy spawns, leases slowdowns and slows every enemy inside a zone for a time."),
        ("ColliderQuery", "Sphere queries over colliders with a reusable buffer; a full buffer is reported as truncated, never as complete."),
        ("Level", "Finds the course node and dimension of a position, finds a free stand spot near an object, finds a walkable path, a line of sight and a blocked move between points, looks up dimensions, zones and areas, finds the in-level agent of a player by lookup, and reads the active expedition."),
        ("HoldPoint", "The game's timed hold point (Interact_Timed): sets up the prompt, duration and callbacks, and shuts a point so it stays shut when the game switches it on again, until it is opened."),
        ("Il2CppArrays", "Copies whole game arrays to and from managed arrays and uploads texture pixels in one write."),
        ("PlayerStats", "The local player's walk speed, carry slowdown, jump, stamina cost and hit flinch through the game's own paths; each hook goes on with its first subscriber and every subscriber is asked."),
        ("CarrySlot", "Moves the heavy object of the in-level carry slot between the local player's hands and back through the game's synced wield request, drops one on the back when the player falls, shows another player's on their body, and sets a heavy object's pick-up hold time."),
        ("PlayerNoise", "Makes sleeping enemies hear a player's movement noise as a multiple of its distance; leases end with the level."),
        ("Combat", "The game's own damage, push, melee, explosion, force and noise requests, reporting what the game actually settled, a bullet kill event, a shot from a point at a collider settled as a stock bullet, the bullet ray that steps over the shooter's own colliders, plus which receiver a collider belongs to."),
        ("Gear", "Swaps the local player's gun with its assets preloaded, writes ammunition back through the game, arbitrates the special weapon slot, and limits which gears players may choose (one patch on the game's slot offer and its local equip entry for every package)."),
        ("PlayerHits", "The one patch on the game's player hit path (OnIncomingDamage, ModifyInfection): mods redirect the damage of a hit, refuse an infection write or read both through registrations instead of patching the methods themselves."),
        ("Compact", "Allocation-free compact encoding: variable-length and zig-zag integers, deltas, range quantization and smallest-three quaternions; a malformed read throws, never guesses."),
        ("ChunkLog", "An append-only file of independently compressed, checksummed chunks with a trailing index; after a crash the reader scans chunk headers and keeps every whole chunk, and another format version is refused with the difference named."),
        ("Items", "Spawns an item pickup the way the game does, in play as well as before it; the Spawned event reports every item the game spawns, so no other package patches the game's spawn method."),
        ("SoloDrop", "Starts one chosen expedition as a private host with chosen seeds, alone or with up to three of the game's bots, through the game's own menu calls; stops at the first unexpected state and never retries."),
        ("InstalledPlugins", "The loaded BepInEx plugins with version and DLL hash, and one fingerprint over them."),
        ("DataBlocks", "Adds new gear and item data blocks to the game's tables; an ID already in use is refused."),
        ("Frame", "Per-frame callbacks for mods (update, late update, quit) run from ForgeCore's one driver; a callback that throws is reported once and never stops the others."),
        ("Patches", "Puts a mod's own Harmony patches on at first use and keeps them, so a session that never uses the feature never pays for them."),
        ("StrictJson", "Strict reading of a JSON object: unknown or repeated fields are refused, a wrong type names its field, a number outside its range is refused, never clamped; also canonical JSON."),
        ("GameHooks", "The game methods that more than one package reads, each patched here once and handed to every subscriber around the game's own body: door, reactor, scan, container, generator, pickup and terminal state callbacks, noise, scout and wave events, a player's damage receive entries, a revive, the four firing bodies and the weapon ray casts, push, sentry placement and every sentry lifecycle step, mine placement, item spawn, level cleanup, marker and prefab placement, survival waves, the end and the failure check of an expedition, enemy setup, death, despawn, destruction, mode change, spawn sync, limb break, received damage and the bullet and melee receive entries, the local player's death, the bullet hit entry, weapon wield and item unwield, dry fire, gear assembly (also a synced gun's), reload start and end, the attached flashlight switch, the C-foam burst, a throwable's throw, the deployed marker, sentry spawn, the objective panel and intel messages, host migration, and the game event log; no package patches these methods itself."),
        ("Puppets", "Holds an enemy or a non-local player agent as a puppet: its own control is switched off and the caller drives place, animation, states and actions through the game's own entries (an enemy's sleep, heartbeat, light sleep and exact wake-up animation among them); an enemy puppet's own projectile and tentacle launches are held off; a take-back by the game is put right and counted."),
        ("Fnv", "FNV-1a 32 and 64 bit over UTF-8 text or bytes, the one hash behind wire formats and saved keys."),
        ("DeterministicRandom", "Random numbers that are a pure function of their keys (SplitMix64): every peer and a replay draw the same value, and the game's own random sequence is untouched."),
        ("Hash", "SHA-256 as lowercase hex over bytes, UTF-8 text or a stream, the one spelling of a content hash."),
        ("Progression", "Local clear progress for every Rundown: each machine records its own clears and the game's own Rundown page and unlock rules read them; per level counts, a clear event and a reset per Rundown."),
    ];

    /// <summary>
    /// The places ForgeCore serves another mod, with every game type and method
    /// each one patches.
    /// </summary>
    internal static readonly (string Name, Target[] Places)[] Patched =
    [
        (SpecialSlot,
        [
            new("Player.PlayerAmmoStorage", "PickupAmmo"),
            new("Player.PlayerBackpackManager", "NeedWeaponAmmo"),
        ]),
        (GearReload,
        [
            new("Gear.BulletWeapon", "get_ReloadTime"),
        ]),
        (GearOffers,
        [
            new("Gear.GearManager", "GetAllGearForSlot"),
            new("Player.PlayerBackpackManager", "EquipLocalGear"),
        ]),
        (GearParts,
        [
            new("Gear.GearPartSpawner+_SpawnAllParts_d__15", "MoveNext"),
        ]),
        (PlayerHits,
        [
            new("Dam_PlayerDamageBase", "OnIncomingDamage"),
            new("Dam_PlayerDamageBase", "ModifyInfection"),
        ]),
        (PlayerNoise,
        [
            new("Enemies.EnemyDetection", "UpdateDirectionDistanceToTarget_Hibernate"),
        ]),
        (PlayerWalk,
        [
            new("PLOC_Base", "GetHorizontalVelocityFromInput"),
        ]),
        (PlayerJump,
        [
            new("PLOC_Jump", "Enter"),
        ]),
        (PlayerRise,
        [
            new("PLOC_Base", "UpdateVerticalVelocityInAir"),
        ]),
        (PlayerStamina,
        [
            new("PlayerStamina", "UseStamina"),
        ]),
        (PlayerFlinch,
        [
            new("Dam_PlayerDamageLocal", "Hitreact"),
        ]),
        ("GameHooks.EnemyBulletReceived",
        [
            new("Dam_EnemyDamageBase", "ReceiveBulletDamage"),
        ]),
        ("GameHooks.EnemyMeleeReceived",
        [
            new("Dam_EnemyDamageBase", "ReceiveMeleeDamage"),
        ]),
        ("GameHooks.EnemyHitSent",
        [
            new("Dam_EnemyDamageBase", "BulletDamage"),
            new("Dam_EnemyDamageBase", "MeleeDamage"),
        ]),
        (Language,
        [
            new("Localization.GameDataTextLocalizationService", "SetCurrentLanguage"),
        ]),
        (ExpeditionSelected,
        [
            new("RundownManager", "MasterSelectActiveExpedition"),
            new("RundownManager", "SetActiveExpedition"),
        ]),
        (HoldPointShut,
        [
            new("Interact_Timed", "SetActive"),
        ]),
        ("GameHooks.WeakDoorState",
        [
            new("LevelGeneration.LG_WeakDoor", "OnSyncDoorStateChange"),
        ]),
        ("GameHooks.ReactorState",
        [
            new("LevelGeneration.LG_WardenObjective_Reactor", "OnStateChange"),
        ]),
        ("GameHooks.ReactorMessage",
        [
            new("LevelGeneration.LG_WardenObjective_Reactor", "SetGUIMessage"),
        ]),
        ("GameHooks.PuzzleState",
        [
            new("ChainedPuzzles.ChainedPuzzleInstance", "OnStateChange"),
        ]),
        ("GameHooks.ResourceContainerState",
        [
            new("LevelGeneration.LG_ResourceContainer_Sync", "OnStateChange"),
        ]),
        ("GameHooks.GeneratorState",
        [
            new("LevelGeneration.LG_PowerGenerator_Core", "OnStateChange"),
        ]),
        ("GameHooks.PickupItemState",
        [
            new("LevelGeneration.LG_PickupItem_Sync", "OnStateChange"),
        ]),
        ("GameHooks.TerminalCommand",
        [
            new("LevelGeneration.LG_ComputerTerminalCommandInterpreter", "ReceiveCommand"),
        ]),
        ("GameHooks.NoiseMade",
        [
            new("NoiseManager", "MakeNoise"),
        ]),
        ("GameHooks.ScoutScreamActivated",
        [
            new("Enemies.ES_ScoutScream", "ActivateState"),
        ]),
        ("GameHooks.ScoutDetectionEntered",
        [
            new("ES_ScoutDetection", "CommonEnter"),
        ]),
        ("GameHooks.EnemyExplosionReceived",
        [
            new("Dam_EnemyDamageBase", "ReceiveExplosionDamage"),
        ]),
        ("GameHooks.WaveStopped",
        [
            new("SurvivalWave", "StopEvent"),
        ]),
        ("GameHooks.FirstPersonHolderLateUpdate",
        [
            new("FirstPersonItemHolder", "LateUpdate"),
        ]),
        ("GameHooks.SyncIkSolved",
        [
            new("Player.PlayerSyncIK", "UpdateIK"),
        ]),
        ("GameHooks.EnemyAttackStarted",
        [
            new("Enemies.ES_EnemyAttackBase", "DoStartAttack"),
        ]),
        ("GameHooks.EnemyHitreacted",
        [
            new("ES_Hitreact", "DoHitReact"),
        ]),
        ("GameHooks.AnimatorCrossFaded",
        [
            new("UnityEngine.Animator", "CrossFadeInFixedTime"),
        ]),
        ("GameHooks.HibernateWakeActivated",
        [
            new("Enemies.ES_HibernateWakeUp", "ActivateState"),
        ]),
        ("GameHooks.HibernateWakeupStarted",
        [
            new("Enemies.ES_HibernateWakeUp", "DoWakeup"),
        ]),
        ("GameHooks.HibernateDetectionStarted",
        [
            new("Enemies.ES_Hibernate", "DoStartDetection"),
        ]),
        ("GameHooks.HibernateDetectionEnded",
        [
            new("Enemies.ES_Hibernate", "DoEndDetection"),
        ]),
        ("GameHooks.HibernatingNoiseHeard",
        [
            new("Enemies.EB_Hibernating", "OnNoiseDetected"),
        ]),
        ("GameHooks.EnemyTargetInjected",
        [
            new("Enemies.EnemyAI", "InjectPropagatedTarget"),
        ]),
        ("GameHooks.EnemyScreamStarted",
        [
            new("Enemies.ES_Scream", "ActivateState"),
        ]),
        ("GameHooks.EnemyScreamed",
        [
            new("Enemies.ES_Scream", "OnStateShouldBeActivated"),
        ]),
        ("GameHooks.PlayerReceived",
        [
            new("Dam_PlayerDamageBase", "ReceiveBulletDamage"),
            new("Dam_PlayerDamageBase", "ReceiveMeleeDamage"),
            new("Dam_PlayerDamageBase", "ReceiveExplosionDamage"),
            new("Dam_PlayerDamageBase", "ReceiveTentacleAttackDamage"),
            new("Dam_PlayerDamageBase", "ReceiveShooterProjectileDamage"),
            new("Dam_PlayerDamageBase", "ReceiveFallDamage"),
            new("Dam_PlayerDamageLocal", "ReceiveBulletDamage"),
            new("Dam_PlayerDamageLocal", "ReceiveMeleeDamage"),
            new("Dam_PlayerDamageLocal", "ReceiveExplosionDamage"),
            new("Dam_PlayerDamageLocal", "ReceiveTentacleAttackDamage"),
            new("Dam_PlayerDamageLocal", "ReceiveShooterProjectileDamage"),
            new("Dam_PlayerDamageLocal", "ReceiveFallDamage"),
        ]),
        ("GameHooks.PlayerRevived",
        [
            new("PLOC_Downed", "OnPlayerRevived"),
        ]),
        ("GameHooks.HealthSetReceived",
        [
            new("Dam_PlayerDamageBase", "ReceiveSetHealth"),
            new("Dam_EnemyDamageBase", "ReceiveSetHealth"),
        ]),
        (PuppetMovement,
        [
            new("Player.PlayerLocomotion", "UpdateMovementFromSync"),
        ]),
        (PuppetAttack,
        [
            new("EAB_ProjectileShooter", "FireBurst"),
            new("EAB_MovingEnemeyTentacle", "Attack"),
            new("EAB_MovingEnemyTentacleMultiple", "Attack"),
        ]),
        ("GameHooks.Fire.BulletWeapon",
        [
            new("Gear.BulletWeapon", "Fire"),
        ]),
        ("GameHooks.Fire.Shotgun",
        [
            new("Gear.Shotgun", "Fire"),
        ]),
        ("GameHooks.Fire.BulletWeaponSynced",
        [
            new("Gear.BulletWeaponSynced", "Fire"),
        ]),
        ("GameHooks.Fire.ShotgunSynced",
        [
            new("Gear.ShotgunSynced", "Fire"),
        ]),
        ("GameHooks.MuzzleRay",
        [
            new("Weapon", "CastWeaponRay"),
        ]),
        ("GameHooks.AlignedRay",
        [
            new("Weapon", "CastWeaponRay"),
        ]),
        ("GameHooks.PushEntered",
        [
            new("Gear.MWS_Push", "Enter"),
        ]),
        ("GameHooks.SentryFired",
        [
            new("SentryGunInstance_Firing_Bullets", "FireBullet"),
        ]),
        ("GameHooks.SentryLifecycle",
        [
            new("SentryGunInstance", "OnGearSpawnComplete"),
            new("SentryGunInstance", "PickUp"),
            new("SentryGunInstance", "SyncedPickup"),
            new("SentryGunInstance", "OnDespawn"),
            new("SentryGunInstance", "OnDestroy"),
            new("SentryGunInstance", "OnBackpackCleanupCallback"),
            new("SentryGunInstance", "CleanUp"),
        ]),
        ("GameHooks.MineSpawned",
        [
            new("MineDeployerInstance", "OnSpawn"),
        ]),
        ("GameHooks.MinePickedUp",
        [
            new("MineDeployerInstance", "SyncedPickup"),
        ]),
        ("GameHooks.LevelCleanup",
        [
            new("LevelGeneration.Builder", "OnLevelCleanup"),
        ]),
        ("GameHooks.MarkerSpawned",
        [
            new("LG_MarkerSpawner", "TrySpawnRandomPrefab"),
        ]),
        ("GameHooks.PrefabBuilt",
        [
            new("LevelGeneration.LG_PrefabSpawner", "OnBuild"),
        ]),
        ("GameHooks.SurvivalWaveStarted",
        [
            new("Mastermind", "TriggerSurvivalWave"),
        ]),
        ("GameHooks.ExpeditionEnded",
        [
            new("RundownManager", "OnExpeditionEnded"),
        ]),
        ("GameHooks.ExpeditionFailedChecked",
        [
            new("WardenObjectiveManager", "CheckExpeditionFailed"),
        ]),
        ("GameHooks.ExpeditionSuccessCheck",
        [
            new("WardenObjectiveManager", "CheckExpeditionSuccess"),
        ]),
        ("GameHooks.ChainedPuzzleInteract",
        [
            new("ChainedPuzzles.ChainedPuzzleInstance", "AttemptInteract"),
        ]),
        ("GameHooks.PlayerDespawned",
        [
            new("Player.PlayerManager", "OnPlayerDespawned"),
        ]),
        ("GameHooks.EnemySetup",
        [
            new("Enemies.EnemyAgent", "Setup"),
        ]),
        ("GameHooks.EnemyDead",
        [
            new("Enemies.EnemyAgent", "OnDead"),
        ]),
        ("GameHooks.EnemyDespawned",
        [
            new("Enemies.EnemyAgent", "OnDeSpawn"),
        ]),
        ("GameHooks.EnemyDestroyed",
        [
            new("Enemies.EnemyAgent", "OnDestroy"),
        ]),
        ("GameHooks.EnemyModeChanged",
        [
            new("Enemies.EnemyAI", "ModeChange"),
        ]),
        ("GameHooks.EnemySyncSpawned",
        [
            new("Enemies.EnemySync", "OnSpawn"),
        ]),
        ("GameHooks.EnemySyncDespawned",
        [
            new("Enemies.EnemySync", "OnDespawn"),
        ]),
        ("GameHooks.EnemyDamageReceived",
        [
            new("Dam_EnemyDamageBase", "ProcessReceivedDamage"),
        ]),
        ("GameHooks.EnemyLimbDestroyed",
        [
            new("Dam_EnemyDamageLimb", "DestroyLimb"),
        ]),
        ("GameHooks.EnemyCustomLimbDestroyed",
        [
            new("Dam_EnemyDamageLimb_Custom", "DestroyLimb"),
        ]),
        ("GameHooks.LocalPlayerDied",
        [
            new("Dam_PlayerDamageLocal", "ReceiveSetDead"),
        ]),
        ("GameHooks.BulletHit",
        [
            new("Gear.BulletWeapon", "BulletHit"),
        ]),
        ("GameHooks.BulletWeaponWielded",
        [
            new("Gear.BulletWeapon", "OnWield"),
        ]),
        ("GameHooks.BulletWeaponUnwielded",
        [
            new("Gear.BulletWeapon", "OnUnWield"),
        ]),
        ("GameHooks.MagazineVisibility",
        [
            new("Gear.BulletWeapon", "SetMagazineVisibile"),
        ]),
        ("GameHooks.AutoDryFired",
        [
            new("Gear.BWA_Auto", "OnFireShotEmptyClip"),
        ]),
        ("GameHooks.SemiDryFired",
        [
            new("Gear.BWA_Semi", "OnFireShotEmptyClip"),
        ]),
        ("GameHooks.GearPartsSpawned",
        [
            new("Gear.GearPartHolder", "OnAllPartsSpawned"),
        ]),
        ("GameHooks.GearSpawnCompleted",
        [
            new("ItemEquippable", "OnGearSpawnComplete"),
        ]),
        ("GameHooks.ResourcePackApplied",
        [
            new("Gear.ResourcePackFirstPerson", "ApplyPack"),
        ]),
        ("GameHooks.ReloadTriggered",
        [
            new("ItemEquippable", "TryTriggerReloadAnimationSequence"),
        ]),
        ("GameHooks.ReloadDone",
        [
            new("ItemEquippable", "_TryTriggerReloadAnimationSequence_b__145_0"),
        ]),
        ("GameHooks.BackpackDeployed",
        [
            new("Player.PlayerBackpack", "SetDeployed"),
        ]),
        ("GameHooks.SentrySpawned",
        [
            new("SentryGunInstance", "OnSpawn"),
        ]),
        ("GameHooks.ItemUnwielded",
        [
            new("ItemEquippable", "OnUnWield"),
        ]),
        ("GameHooks.SyncedGearSpawnCompleted",
        [
            new("Gear.BulletWeaponSynced", "OnGearSpawnComplete"),
        ]),
        ("GameHooks.FlashlightSet",
        [
            new("ItemEquippable", "SetAttachedFlashlightEnabled"),
        ]),
        ("GameHooks.GlueBurstFired",
        [
            new("GlueGun", "FireBurst"),
        ]),
        ("GameHooks.ThrowableThrown",
        [
            new("ThrowingWeapon", "Throw"),
        ]),
        ("GameHooks.ProgressionObjectiveSet",
        [
            new("PUI_GameObjectives", "SetProgressionObjective"),
        ]),
        ("GameHooks.ProgressionObjectiveRemoved",
        [
            new("PUI_GameObjectives", "RemoveProgressionObjective"),
        ]),
        ("GameHooks.ObjectivesCleaned",
        [
            new("PUI_GameObjectives", "OnLevelCleanup"),
        ]),
        ("GameHooks.SubObjectiveShown",
        [
            new("PUI_WardenIntel", "ShowSubObjectiveMessage"),
        ]),
        ("GameHooks.PrioritySubObjectiveShown",
        [
            new("PUI_WardenIntel", "ShowPrioritySubObjectiveMessage"),
        ]),
        ("GameHooks.ExpeditionWindowVisible",
        [
            new("CellMenu.CM_ExpeditionWindow", "SetVisible"),
        ]),
        ("GameHooks.MasterMigrationFound",
        [
            new("SNetwork.SNet_SyncManager", "OnFoundNewMasterDuringMigration"),
        ]),
        ("GameHooks.MasterFound",
        [
            new("SNetwork.SNet_SyncManager", "OnFoundMaster"),
        ]),
        ("GameHooks.GameEventPosted",
        [
            new("GameEvent.GameEventManager", "PostEvent"),
        ]),
        ("GameHooks.PlayerReplicationSpawned",
        [
            new("Player.PlayerReplicationManager", "OnSpawn"),
        ]),
        ("GameHooks.PlayerReplicationDespawned",
        [
            new("Player.PlayerReplicationManager", "OnDeSpawn"),
        ]),
        ("GameHooks.PlayerManagerSpawned",
        [
            new("Player.PlayerManager", "OnPlayerSpawned"),
        ]),
        ("GameHooks.GameLogAdded",
        [
            new("PUI_GameEventLog", "AddLogItem"),
        ]),
        ("GameHooks.ReloadAnimationStarted",
        [
            new("ItemEquippable", "TryTriggerReloadAnimationSequence"),
        ]),
        ("GameHooks.SentryGearSpawned",
        [
            new("SentryGunInstance", "OnGearSpawnComplete"),
        ]),
        ("GameHooks.SentryDespawned",
        [
            new("SentryGunInstance", "OnDespawn"),
        ]),
        ("GameHooks.ItemSpawned",
        [
            new("ItemSpawnManager", "SpawnItem"),
        ]),
        ("GameHooks.LocalItemHeld",
        [
            new("Player.PlayerBackpackManager", "HasItem_Local"),
        ]),
        ("GameHooks.MeleeAttackDamage",
        [
            new("Gear.MeleeWeaponFirstPerson", "DoAttackDamage"),
        ]),
        ("GameHooks.SessionPlayerAdded",
        [
            new("SNetwork.SNet_SessionHub", "AddPlayerToSession"),
        ]),
        ("GameHooks.SessionPlayerRemoved",
        [
            new("SNetwork.SNet_SessionHub", "RemovePlayerFromSession"),
        ]),
        ("GameHooks.WieldedSlotBlocked",
        [
            new("PlayerInventoryBase", "get_WieldedSlotBlocked"),
        ]),
        ("GameHooks.WorldEventExecuted",
        [
            new("WorldEventManager", "ExecuteEvent_Internal"),
        ]),
        ("GameHooks.FirstPersonRender",
        [
            new("FPS_Render", "OnRenderImage"),
        ]),
        ("GameHooks.SupplyGiven",
        [
            new("Player.PlayerAgent", "GiveHealth"),
            new("Player.PlayerAgent", "GiveAmmoRel"),
            new("Player.PlayerAgent", "GiveDisinfection"),
        ]),
        (ItemSpawned,
        [
            new("ItemReplicationManager", "OnItemSpawn"),
        ]),
        (ReplicationMisses,
        [
            new("SNetwork.SNet_Replication", "RecieveBytes"),
            new("SNetwork.SNet_Replication", "AssignReplicatorKey"),
        ]),
        (StackedVolumes,
        [
            new("AIGraph.AIG_GeomorphNodeVolume", "TryGetGeomorphVolume"),
        ]),
        (Progression,
        [
            new("RundownManager", "UpdateRundownProgression"),
        ]),
        (InteractionSwitches,
        [
            new("PlayerInteraction", "set_CameraRayInteractionEnabled"),
            new("PlayerInteraction", "set_SphereCheckInteractionEnabled"),
            new("PlayerInteraction", "set_LadderInteractionEnabled"),
        ]),
    ];

    /// <summary>One place a module patches. Value equality, so a caller can find it in its list.</summary>
    internal readonly record struct Target(string Type, string Method);
}
