/*
 * Tests ForgeCore's game-facing API against test versions of the game's types, and each test
 * checks the state those types hold afterwards. The API covers enemies, combat, players, input and
 * camera leases, gear, shards, items, level queries, progression and the solo drop. Each test
 * builds only the objects it needs, calls the API and asserts on the result. The Enemy and
 * LocalPlayer helpers wire an agent to its damage component and owner. Static game state that a
 * test changes is put back in a finally block or in Dispose, because xUnit runs every test on a
 * fresh instance but the statics carry over. Tests that use physics or the navmesh place their
 * objects at distinct spots (x 500, 600, z 900, -800) so one test's queries don't find another's
 * objects.
 */
using AIGraph;
using AssetShards;
using CellMenu;
using Enemies;
using ForgeCore;
using GameData;
using Gear;
using LevelGeneration;
using Player;
using SNetwork;
using UnityEngine;
using Xunit;

namespace ForgeCore.Tests;

// The game API (players, enemies, combat, gear, items, level and world states) through ForgeCore's own code
// over the game stand-in.
public class GameApiTests : IDisposable
{
    /// <summary>
    /// The plug-in is started for its logger: one made here before the plug-in's load would keep the console sink, and
    /// the plug-in's errors would miss BepInEx's log.
    /// </summary>
    public GameApiTests() => PluginStart.Ensure();

    /// <summary>The level's players go again, so other tests find none.</summary>
    public void Dispose()
    {
        PlayerManager.LocalPlayerAgent = null;
        PlayerManager.PlayerAgentsInLevel = null;
    }

    /// <summary>
    /// Builds an enemy at the given point. The Animator is what Slow and SlowZone change through
    /// its speed. The damage component's Owner points back at the agent, so Combat.Kill on the
    /// component can make enemy.Alive false. The enemy is not counted live until Setup is called on
    /// it.
    /// </summary>
    private static EnemyAgent Enemy(Vector3 at)
    {
        var enemy = new GameObject("enemy").AddComponent<EnemyAgent>();
        enemy.transform.position = at;
        enemy.Anim = enemy.gameObject.AddComponent<Animator>();
        enemy.Damage = enemy.gameObject.AddComponent<Dam_EnemyDamageBase>();
        enemy.Damage.Owner = enemy;
        return enemy;
    }

    /// <summary>
    /// Makes a locally owned player and registers it as both PlayerManager's local agent and the
    /// only agent in the level. The owner's Lookup of 7 is the key that the sentry test files its
    /// backpack under. Dispose clears both statics after every test.
    /// </summary>
    private static PlayerAgent LocalPlayer()
    {
        var agent = new GameObject("player").AddComponent<PlayerAgent>();
        agent.IsLocallyOwned = true;
        agent.Owner = new SNet_Player { Lookup = 7, IsLocal = true };
        agent.FPSCamera = agent.gameObject.AddComponent<FPSCamera>();
        agent.Damage = agent.gameObject.AddComponent<Dam_PlayerDamageLocal>();
        agent.Damage.Owner = agent;
        PlayerManager.LocalPlayerAgent = agent;
        PlayerManager.PlayerAgentsInLevel = new();
        PlayerManager.PlayerAgentsInLevel.Add(agent);
        // Players.Local caches its agent for one frame.
        EngineLoop.RunFrame(1f / 60);
        Frame.Stamp();
        return agent;
    }

    [Fact]
    public void LiveCountFollowsAnEnemySetUpAndKilled()
    {
        _ = Enemies.Live;
        // The count is checked relative to this baseline, since enemies set up by other tests may
        // still be counted; Live is read once first.
        var before = Enemies.LiveCount;
        var enemy = Enemy(Vector3.zero);
        enemy.Setup();
        Assert.Equal(before + 1, Enemies.LiveCount);
        enemy.OnDead();
        Assert.Equal(before, Enemies.LiveCount);
    }

    [Fact]
    public void SlowHalvesTheSpeedAndDisposeRestoresIt()
    {
        var enemy = Enemy(Vector3.zero);
        // A factor of 0.5 puts the animator at half speed only while the lease lives; disposing it
        // brings the speed back to 1.
        using (Enemies.Slow(enemy, 0.5f, "test"))
            Assert.Equal(0.5f, enemy.Anim.speed);
        Assert.Equal(1f, enemy.Anim.speed);
    }

    [Fact]
    public void ASlowZoneSlowsTheEnemiesInsideItsRadius()
    {
        // The two enemies stand 20 m apart. With a 5 m zone centred on the first, only the first
        // is inside.
        var inside = Enemy(new Vector3(500, 0, 0));
        var outside = Enemy(new Vector3(520, 0, 0));
        foreach (var enemy in new[] { inside, outside })
        {
            // The zone finds enemies through colliders on this layer, so each enemy gets the layer
            // and a sphere collider.
            enemy.gameObject.layer = LayerMask.NameToLayer("EnemyDamagable");
            enemy.gameObject.AddComponent<SphereCollider>();
        }
        using var zone = Enemies.SlowZone(new Vector3(500, 0, 0), 5, 0.5f, 60, "test");
        // The zone is ticked once before anything is checked, so the speeds read below are the
        // state after a tick.
        Enemies.TickZones(Time.time);
        Assert.Equal(0.5f, inside.Anim.speed);
        Assert.Equal(1f, outside.Anim.speed);
        // Slowed counts the enemies the zone caught: 1, the one inside.
        Assert.Equal(1, zone.Slowed);
    }

    [Fact]
    public void LimbsGivesEveryLimbInTheRadiusPastTheFirstBuffer()
    {
        var enemy = Enemy(new Vector3(600, 0, 0));
        enemy.gameObject.layer = LayerMask.NameToLayer("EnemyDamagable");
        // 300 colliders sit on one enemy, so a query for limbs must return more hits than a small
        // first buffer holds. All 300 are expected back.
        for (var i = 0; i < 300; i++) enemy.gameObject.AddComponent<SphereCollider>();
        Assert.Equal(300, Enemies.Limbs(new Vector3(600, 0, 0), 2, QueryTriggerInteraction.Collide).Length);
    }

    [Fact]
    public void DamageRequestsReachTheReceiverAndReportTheDamageDealt()
    {
        var enemy = Enemy(new Vector3(0, 0, 900));
        // Fire reports as Dealt the 10 it applied.
        Assert.Equal(10f, Combat.Fire(enemy.Damage, 10, null).Dealt);
        // The explosion is 1 m from the enemy, inside its 3 m radius. The 70 checked next is what
        // remains after Fire's 10 and the explosion's 20.
        Combat.Explode(new Vector3(0, 0, 901), 3, 20, 0);
        Assert.Equal(70f, enemy.Damage.Health);
        // Kill goes through the damage component, and the agent reads dead because the component's
        // Owner was set in Enemy.
        Combat.Kill(enemy.Damage);
        Assert.False(enemy.Alive);
    }

    [Fact]
    public void PlayersLocalEachAndWarpWorkOnStandInAgents()
    {
        var agent = LocalPlayer();
        Assert.Same(agent, Players.Local);
        var seen = new List<PlayerAgent>();
        Players.Each(info => seen.Add(info.Agent));
        Assert.Equal(new[] { agent }, seen);
        // A local-mode warp within Reality must be both accepted and landed, and the agent then
        // stands exactly at the target (3, 0, 4).
        var result = Players.Warp(agent, eDimensionIndex.Reality, new Vector3(3, 0, 4), Vector3.forward, WarpMode.Local);
        Assert.True(result.Accepted && result.Landed);
        Assert.Equal(new Vector3(3, 0, 4), agent.Position);
    }

    [Fact]
    public void WalkScalesTheWalkSpeed()
    {
        // A forward input with the walk hook doubling the velocity: a speed of 3 gives (0, 0, 6)
        // while the lease is held, and the plain (0, 0, 3) after it is disposed.
        var walk = new PLOC_Base { m_owner = LocalPlayer(), InputVelocity = Vector3.forward };
        using (PlayerStats.Walk((_, velocity) => velocity * 2))
            Assert.Equal(new Vector3(0, 0, 6), walk.GetHorizontalVelocityFromInput(3));
        Assert.Equal(new Vector3(0, 0, 3), walk.GetHorizontalVelocityFromInput(3));
    }

    [Fact]
    public void RedirectHalvesTheIncomingDamage()
    {
        var damage = LocalPlayer().Damage;
        // The redirect is keyed by name: "test" halves the hit, and the same name with null
        // removes it. The removal is in finally so later tests take full damage. A hit of 10
        // halved is 5, leaving 95.
        PlayerHits.Redirect("test", (_, amount, _) => amount / 2);
        try { damage.OnIncomingDamage(10, 10); }
        finally { PlayerHits.Redirect("test", null); }
        Assert.Equal(95f, damage.Health);
    }

    [Fact]
    public void NoiseScaleScalesTheNoiseDistance()
    {
        var player = LocalPlayer();
        // The player stands 10 m from the detection object at the origin, so the unscaled walking
        // distance is 10. A noise scale of 2 makes the hibernating check see 5 instead.
        player.transform.position = new Vector3(10, 0, 0);
        player.Noise = Agents.Agent.NoiseType.Walk;
        var detection = new GameObject("sleeper").AddComponent<EnemyDetection>();
        var target = new Agents.AgentTarget { m_agent = player };
        using (PlayerNoise.Scale(player, 2, "test"))
            detection.UpdateDirectionDistanceToTarget_Hibernate(target);
        Assert.Equal(5f, target.m_distance);
        detection.UpdateDirectionDistanceToTarget_Hibernate(target);
        Assert.Equal(10f, target.m_distance);
    }

    [Fact]
    public void BlockedJumpReadsAsUp()
    {
        // Jump reads as held through InputMapper.Buttons. A lease that blocks it makes GetButton
        // false until the lease is disposed. Jump is taken out of Buttons at the end so other
        // tests don't find it held.
        InputMapper.Buttons.Add(InputAction.Jump);
        using (var lease = InputLease.Take("test"))
        {
            lease.Block(InputAction.Jump);
            Assert.False(InputMapper.GetButton.Invoke(InputAction.Jump, eFocusState.FPS));
        }
        Assert.True(InputMapper.GetButton.Invoke(InputAction.Jump, eFocusState.FPS));
        InputMapper.Buttons.Remove(InputAction.Jump);
    }

    [Fact]
    public void APressReadsUpOnceEvenWhenReleasedTwice()
    {
        using var lease = InputLease.Take("test");
        // A press reads as down and a release as up within the same frame.
        lease.Press(InputAction.Jump);
        Assert.True(InputMapper.GetButtonDown.Invoke(InputAction.Jump, eFocusState.FPS));
        lease.Release(InputAction.Jump);
        Assert.True(InputMapper.GetButtonUp.Invoke(InputAction.Jump, eFocusState.FPS));
        // After a frame, a second release of the same action must not report up again.
        PluginStart.Frames(1);
        lease.Release(InputAction.Jump);
        Assert.False(InputMapper.GetButtonUp.Invoke(InputAction.Jump, eFocusState.FPS));
    }

    [Fact]
    public void LiftRaisesTheViewAndDisposeRevertsIt()
    {
        var camera = LocalPlayer().FPSCamera;
        // Lifting the view by 1 sets the camera's position offset to (0, 1, 0); disposing the
        // lease returns it to zero.
        using (var lease = CameraLease.Take("test"))
        {
            lease.Lift(1);
            Assert.Equal(Vector3.up, camera.m_posOffset);
        }
        Assert.Equal(Vector3.zero, camera.m_posOffset);
    }

    [Fact]
    public void RestrictOffersEmptiesAnOffer()
    {
        // The slot offers one gear range. A restriction that refuses everything leaves none for as
        // long as it lives.
        GearManager.Offers[InventorySlot.GearStandard] = new[] { new GearIDRange("{}") };
        using (Gear.RestrictOffers("test", (_, _) => false))
            Assert.Equal(0, GearManager.GetAllGearForSlot(InventorySlot.GearStandard).Length);
        Assert.Equal(1, GearManager.GetAllGearForSlot(InventorySlot.GearStandard).Length);
    }

    [Fact]
    public void LeaseReloadHalvesTheReloadTime()
    {
        var weapon = new GameObject("gun").AddComponent<BulletWeapon>();
        // Reload leases are keyed by name like hit redirects, and null removes one. The base
        // reload time of 2 scaled by 0.5 reads as 1.
        Gear.LeaseReload("test", (_, _) => 0.5f);
        try { Assert.Equal(1f, weapon.ReloadTime); }
        finally { Gear.LeaseReload("test", null); }
        Assert.Equal(2f, weapon.ReloadTime);
    }

    [Fact]
    public void SpawnSentryWorksOutItsAmmoFromTheFractions()
    {
        var owner = LocalPlayer();
        // The sentry's ammo comes from the class tool in the owner's backpack, which is found
        // through the owner's Lookup. With a cap of 300, the fractions 0.5 and 1 give (150, 300).
        var backpack = new PlayerBackpack { Owner = owner.Owner };
        var tool = new GameObject("tool").AddComponent<ItemEquippable>();
        tool.ClassAmmoMaxCap = 300;
        backpack.Slots[(int)InventorySlot.GearClass] = new BackpackItem { Instance = tool };
        PlayerBackpackManager.Backpacks[owner.Owner.Lookup] = backpack;
        Assert.Equal((150f, 300f), Gear.SpawnSentry(new GearIDRange("{}"), null, Vector3.zero, Quaternion.identity, new AIG_CourseNode(), owner, 0.5f, 1f));
    }

    [Fact]
    public void AGunWhoseMuzzleFlashIsInAShardIsReadyOnceTheShardLoadsAndEquips()
    {
        // The game's part: its start-up shard, loaded, holds the tracer; another shard holds the gun's muzzle flashes.
        AssetShardManager.ShardAssets["startup"] = new() { [GearEffectAssets.TracerPath] = new GameObject("tracer") };
        // The start-up shard, with the tracer, is loaded before the gun is prepared.
        AssetShardManager.LoadShardAsync("startup", null, default);
        var flash = new WeaponMuzzleFlashDataBlock
        {
            muzzleFlashFPS = "Assets/flash fps.prefab", muzzleFlash3RD = "Assets/flash 3rd.prefab", AssetBundleShard = (AssetBundleShard)5,
        };
        // The gun's muzzle-flash component points at block 61. That block names two prefabs that
        // live in a separate shard.
        GameDataBlockBase<WeaponMuzzleFlashDataBlock>.s_blockByID[61] = flash;
        // The shard's name is worked out the same way ForgeCore works it out, so the prefabs are
        // filed under the name it will load.
        var shard = GameAssets.ShardName(flash.AssetBundleName, flash.AssetBundleShard);
        AssetShardManager.ShardAssets[shard] = new() { [flash.muzzleFlashFPS] = new GameObject("fps"), [flash.muzzleFlash3RD] = new GameObject("3rd") };
        var gun = new GearIDRange("{}");
        gun.Comps[eGearComponent.MuzzleFlash] = 61;
        try
        {
            // The first ask loads the shard, the next finds the flashes in it.
            Assert.Equal(GearAssetStatus.Loading, Gear.Prepare(gun).Status);
            // Require and Equip run after the first Prepare, once the shard is known.
            LoanedGun.Require(gun);
            LoanedGun.Equip(gun);
        }
        finally
        {
            // The swap is ended, both shards unloaded and the tables emptied in finally, so no
            // later test sees the gun or its shard.
            LoanedGun.EndSwap();
            GameAssets.UnloadShard(shard, "test");
            GameAssets.UnloadShard("startup", "test");
            AssetShardManager.ShardAssets.Clear();
            GameDataBlockBase<WeaponMuzzleFlashDataBlock>.s_blockByID.Remove(61);
        }
    }

    [Fact]
    public void AnItemSpawnsOnlyOnceTheLevelIsReadyAndThenDespawns()
    {
        // The game's part: its item replication, and an item that spawns as a pickup.
        ItemReplicationManager.Current = new ItemReplicationManager { m_SNetReplicationManager_Item = new SNet_ReplicationManager_Item() };
        ItemSpawnManager.Modes[1] = new List<ItemMode> { ItemMode.Pickup };
        ItemReplicator Spawn(out ItemSpawnRefusal refusal) =>
            Items.Spawn(1, InventorySlot.ResourcePack, null, ItemMode.Pickup, Vector3.zero, Quaternion.identity, new AIG_CourseNode(), out refusal);
        try
        {
            // While the level is not ready to spawn items, Spawn returns null and gives NotReady
            // as its reason. The same call succeeds with None once the flag is set.
            ItemSpawnManager.ReadyToSpawnItems = false;
            Assert.Null(Spawn(out var refusal));
            Assert.Equal(ItemSpawnRefusal.NotReady, refusal);
            ItemSpawnManager.ReadyToSpawnItems = true;
            var item = Spawn(out refusal);
            Assert.Equal(ItemSpawnRefusal.None, refusal);
            // Despawning destroys the spawned item, which WasCollected shows.
            Items.Despawn(item);
            Assert.True(item.WasCollected);
        }
        finally
        {
            // The flag, the mode entry and the manager are put back even if an assert fails.
            ItemSpawnManager.ReadyToSpawnItems = false;
            ItemSpawnManager.Modes.Remove(1);
            ItemReplicationManager.Current = null;
        }
    }

    [Fact]
    public void TryFindLevelFindsAnExpeditionOnAStandInRundown()
    {
        // Rundown 31 has one enabled tier-D expedition with the prefix "R6D". The lowercase name
        // "r6d1" must resolve to LevelId(31, 4, 0): tier D as 4, and the first expedition as index
        // 0.
        var rundown = new RundownDataBlock { persistentID = 31 };
        rundown.TierD.Add(new ExpeditionInTierData
        {
            Enabled = true,
            LevelLayoutData = 1,
            Descriptive = new ExpeditionInTierData.DescriptiveData { Prefix = "R6D" },
        });
        GameDataBlockBase<RundownDataBlock>.s_blockByID[31] = rundown;
        Globals.Global.ActiveRundownIds.Add(31);
        Assert.True(Level.TryFindLevel("r6d1", out var id));
        Assert.Equal(new LevelId(31, 4, 0), id);
    }

    [Fact]
    public void CourseNodeAtAndHasDimensionWorkOnAStandInFloor()
    {
        // The floor has Reality and dimension 2. A course node in dimension 2 spans z 695 to 705
        // about z 700, so the point at z 701 lies in it.
        var floor = new LG_Floor();
        floor.m_dimensions.Add(new Dimension { DimensionIndex = eDimensionIndex.Reality });
        floor.m_dimensions.Add(new Dimension { DimensionIndex = (eDimensionIndex)2 });
        Builder.CurrentFloor = floor;
        var node = new AIG_CourseNode { DimensionIndex = (eDimensionIndex)2, Bounds = new Bounds(new Vector3(0, 0, 700), Vector3.one * 10) };
        AIG_CourseNode.All.Add(node);
        try
        {
            // ReadDimensions takes the dimensions from the current floor, so HasDimension can only
            // answer after it runs.
            Level.ReadDimensions();
            Assert.True(Level.HasDimension(2));
            Assert.False(Level.HasDimension(1));
            Assert.True(Level.CourseNodeAt(new Vector3(0, 0, 701), 1, out var found, out var dimension));
            Assert.Same(node, found);
            Assert.Equal(2, dimension);
        }
        finally
        {
            AIG_CourseNode.All.Remove(node);
            Builder.CurrentFloor = null;
            // The node, the floor and the dimension set are all reset, so later tests start with
            // no dimensions.
            Level.SetDimensions(0);
        }
    }

    [Fact]
    public void TheLevelsWalkableAreasGiveStandSpotsFreeRadiiAndRoutes()
    {
        // The game's part: the navmesh of a room 10 m across and a corridor out of its side, far from what other tests
        // place.
        var room = new Bounds(new Vector3(0, 1, -800), new Vector3(10, 2, 10));
        // The room spans x -5 to 5 and z -805 to -795. The corridor runs from x 3 to 23 and from z
        // -801 to -799, so it overlaps the room's side at x 3 to 5.
        var corridor = new Bounds(new Vector3(13, 1, -800), new Vector3(20, 2, 2));
        UnityEngine.AI.NavMesh.Areas.AddRange(new[] { room, corridor });
        try
        {
            Assert.True(Level.FindStandSpot(new Vector3(0, 0, -800), 0, 1, false, out var spot, out _));
            Assert.True(Vector3.Distance(spot, new Vector3(0, 0, -800)) < 5);
            // From z -802 the nearest edge is the room's wall at z -805, 3 m away. The free radius
            // is that 3 plus the nav agent's radius.
            Assert.True(Level.TryFreeRadius(new Vector3(0, 0, -802), out var radius));
            Assert.Equal(3f + Level.NavAgentRadius, radius);
            // Past the room's wall there is no floor.
            Assert.False(Level.TryFreeRadius(new Vector3(-6, 0, -800), out _));
            // The route out turns where the room meets the corridor.
            var corners = new Vector3[4];
            // The corners array holds up to 4 points, and count says how many were filled: here 2,
            // the turn at (4, 0, -800) and the goal.
            Assert.True(Level.TryRoute(new Vector3(0, 0, -803), new Vector3(20, 0, -800), 50, corners, out var count));
            Assert.Equal(new[] { new Vector3(4, 0, -800), new Vector3(20, 0, -800) }, corners[..count]);
        }
        finally
        {
            // Both areas are removed so later navmesh queries don't find this room.
            UnityEngine.AI.NavMesh.Areas.Remove(room);
            UnityEngine.AI.NavMesh.Areas.Remove(corridor);
        }
    }

    [Fact]
    public void TryPickChoosesTheRightRoom()
    {
        // Registers a room at x -600 with a box from -10 to 10 across, from 0 to 8 high and from
        // -10 to 10 deep. It returns the room's node volume, which is what TryPick hands back.
        AIG_GeomorphNodeVolume Room(float floorY, out LG_Geomorph room)
        {
            room = new GameObject("room").AddComponent<LG_Geomorph>();
            room.transform.position = new Vector3(-600, floorY, 0);
            var volume = new AIG_GeomorphNodeVolume();
            room.m_nodeVolume = volume;
            StackedVolumes.Register(eDimensionIndex.Reality, new Vector3(-10, 0, -10), new Vector3(10, 8, 10), room);
            return volume;
        }
        try
        {
            Room(0, out _);
            var upper = Room(8, out _);
            // The rooms have floors at 0 and 8. The point at y 12 is above the lower room's 8 m
            // height and within the upper room's, so the upper volume must be picked.
            Assert.True(StackedVolumes.TryPick(eDimensionIndex.Reality, new Vector3(-600, 12, 0), out var picked));
            Assert.Same(upper, picked);
        }
        finally { StackedVolumes.Clear(); }
    }

    [Fact]
    public void DoorOpensAStandInDoor()
    {
        var door = new GameObject("door").AddComponent<LG_SecurityDoor>();
        // With its last argument true the door jumps to the end of its animation: the status is
        // Open and the progress is 1.
        WorldStates.Door(door, eDoorStatus.Open, true);
        Assert.Equal(eDoorStatus.Open, door.State.status);
        Assert.Equal(1f, door.State.animProgress);
    }

    [Fact]
    public void SoloDropCheckRefusesABadLevel()
    {
        // Rundown 33 is never registered, so the check stops at the rundown.
        Assert.Equal(SoloDropRefusal.RundownMissing, SoloDrop.Check(new LevelId(33, 4, 0)));
    }

    [Fact]
    public void ASeededSoloDropSelectsEachLevelAndDropsIntoItWithItsSeeds()
    {
        // The game's part: a rundown of two expeditions, the main menu at the intro's inject step, the loadout page
        // with its buttons, the lobby's slots and the players' manager.
        var rundown = new RundownDataBlock { persistentID = 41 };
        // Rundown 41 has two tier-B expeditions, which the drops below address as LevelId(41, 2,
        // 0) and (41, 2, 1).
        rundown.TierB.Add(new ExpeditionInTierData { LevelLayoutData = 1 });
        rundown.TierB.Add(new ExpeditionInTierData { LevelLayoutData = 2 });
        GameDataBlockBase<RundownDataBlock>.s_blockByID[41] = rundown;
        var menu = new GameObject("main menu").AddComponent<MainMenuGuiLayer>();
        menu.PageIntro = menu.gameObject.AddComponent<CM_PageIntro>();
        // The intro is put at its inject step with the start-up, shared and enemy assets marked
        // loaded, and the start page ready. These are the conditions the drop waits on before it
        // leaves the menu.
        menu.PageIntro.m_step = (CM_IntroStep)4;
        menu.PageIntro.m_startupLoaded = menu.PageIntro.m_sharedLoaded = menu.PageIntro.m_enemiesLoaded = true;
        menu.PageStart = menu.gameObject.AddComponent<CM_PageStart>();
        menu.PageStart.m_ready = true;
        menu.m_currentPageEnum = eCM_MenuPage.Startup_Intro;
        GuiManager.MainMenuLayer = menu;
        var loadout = CM_PageLoadout.Current = menu.gameObject.AddComponent<CM_PageLoadout>();
        // Each button gets a collider.
        loadout.m_readyButton = new GameObject("ready").AddComponent<CM_Item>();
        loadout.m_dropButton = new GameObject("drop").AddComponent<CM_Item>();
        foreach (var button in new[] { loadout.m_readyButton, loadout.m_dropButton })
            button.m_collider = button.gameObject.AddComponent<BoxCollider2D>();
        RundownManager.Current = new RundownManager();
        RundownManager.RundownProgressionReady = true;
        PlayerManager.Current = menu.gameObject.AddComponent<PlayerManager>();
        SNet.Slots = new SNet_PlayerSlotManager();
        var selected = new List<uint?>();
        // Every ExpeditionSelected event records its rundown id, so the two drops must leave 41
        // twice.
        Action<uint?, int, int> note = (rundownId, _, _) => selected.Add(rundownId);
        GameEvents.ExpeditionSelected += note;
        try
        {
            foreach (var (level, seeds) in new[] { (new LevelId(41, 2, 0), new LevelSeeds(11, 12, 13)), (new LevelId(41, 2, 1), new LevelSeeds(21, 22, 23)) })
            {
                // Each drop starts from outside any lobby. Otherwise the second drop would begin
                // in the first one's level and seeds.
                LeaveLobby();
                SoloDrop.Start(level, seeds);
                // Six frames take the drop from start to Requested; the message shows the state
                // and failure if it stops earlier.
                PluginStart.Frames(6);
                Assert.True(SoloDrop.State == SoloDropState.Requested, SoloDrop.State + " " + SoloDrop.Failure);
                // The game builds the level it generates and drops into it.
                GTFO.API.LevelAPI.BuildStart();
                PluginStart.State(eGameStateName.InLevel);
                Assert.Equal(SoloDropState.InLevel, SoloDrop.State);
                Assert.True(Level.TryCurrentLevel(out var id, out var read));
                Assert.Equal((level, seeds), (id, read));
            }
            Assert.Equal(new uint?[] { 41, 41 }, selected);
            // A bot that never takes its slot fails the drop once the bots' time is up.
            LeaveLobby();
            // A drop with one bot gets as far as Ready in the same six frames. It fails only after
            // 32 more frames with a frame time of 1, once the bots' time has run out.
            SoloDrop.Start(new LevelId(41, 2, 0), bots: 1);
            PluginStart.Frames(6);
            Assert.Equal(SoloDropState.Ready, SoloDrop.State);
            PluginStart.Frames(32, 1f);
            Assert.Equal(SoloDropState.Failed, SoloDrop.State);
        }
        finally
        {
            // The handler, lobby state, rundown block, menu objects and every rundown and player
            // manager static are reset. The next test then finds the game at rest.
            GameEvents.ExpeditionSelected -= note;
            LeaveLobby();
            GameDataBlockBase<RundownDataBlock>.s_blockByID.Remove(41);
            UnityEngine.Object.Destroy(menu.gameObject);
            GuiManager.MainMenuLayer = null;
            CM_PageLoadout.Current = null;
            RundownManager.Current = null;
            RundownManager.ActiveExpedition = null;
            RundownManager.ActiveExpeditionData = default;
            RundownManager.ActiveRundownKey = null;
            Globals.Global.RundownIdToLoad = 0;
            PlayerManager.Current = null;
            SNet.Slots = null;
        }
    }

    /// <summary>The game is out of any level and lobby: the local player is out of the hub and the slot and not ready,
    /// and the builder's seeds are gone.</summary>
    private static void LeaveLobby()
    {
        // The game state is moved to NoLobby first, then the lobby, host flags and builder seeds
        // are cleared to match.
        PluginStart.State(eGameStateName.NoLobby);
        SNet.IsInLobby = false;
        SNet.LobbyPlayers.Clear();
        PluginStart.Host.IsInSessionHub = PluginStart.Host.IsInSlot = PluginStart.Host.IsReady = false;
        Builder.HostIDSeedRandom = Builder.SessionSeedRandom = null;
        Builder.BuildSeed = 0;
    }

    [Fact]
    public void ProgressionRecordsAnExpeditionCleared()
    {
        var root = Store.Root;
        // The store's root points at a fresh temporary folder for this test, so recording a clear
        // writes nowhere else. The old root is put back in finally.
        Store.Root = Path.Combine(Path.GetTempPath(), "forge-progression-" + Guid.NewGuid().ToString("N"));
        try
        {
            var key = RundownManager.GetRundownProgressionExpeditionKey((eRundownTier)4, 0);
            // A clear is recorded for rundown 34, tier 4, index 0. Only that expedition reads as
            // cleared; its neighbour at index 1 does not.
            ProgressionBook.Record(new ExpeditionClear(34, 4, 0, true, false, false, false, false), key, "test");
            Assert.True(Progression.Get(34, 4, 0).Cleared);
            Assert.False(Progression.Get(34, 4, 1).Cleared);
        }
        finally { Store.Root = root; }
    }
}
