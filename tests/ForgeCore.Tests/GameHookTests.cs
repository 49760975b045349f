/*
 * Checks that each hook in GameHooks, GameEvents and FactoryEvents reaches the game method it is
 * attached to, and can watch it or change it. Each test registers a handler in a using block or
 * adds it to an event, calls the game method, and then reads the game's state. Several tests call
 * the method again after the registration is disposed, to show that the handler's effect ends with
 * its scope. Every test needs the plug-in loaded through PluginStart.Ensure, because the hooks are
 * installed when it loads.
 */
using BepInEx.Logging;
using Enemies;
using ForgeCore;
using GTFO.API;
using LevelGeneration;
using Player;
using Xunit;

namespace ForgeCore.Tests;

// A mod subscribes to a GameHooks bracket, GameEvents or FactoryEvents, then the game stand-in calls the
// patched method (Lib.Harmony really patches it). The plug-in is started once (PluginStart).
public class GameHookTests
{
    /// <summary>
    /// xUnit creates a new instance for every test, so Ensure runs before each one. It loads the
    /// plug-in only on the first call; later calls only point the game's statics back at the
    /// hosting player.
    /// </summary>
    public GameHookTests() => PluginStart.Ensure();

    [Fact]
    public void EnemyDeadBeforeRunsWhenAnEnemyDies()
    {
        var enemy = new EnemyAgent();
        // Starts as null, so Assert.Same fails if the handler never ran.
        EnemyAgent seen = null;
        using (GameHooks.EnemyDead.Before(e => seen = e))
            enemy.OnDead();
        Assert.Same(enemy, seen);
        Assert.False(enemy.Alive);
    }

    [Fact]
    public void EnemyDamageReceivedBeforeHalvesTheDamage()
    {
        var damage = new Dam_EnemyDamageBase { Owner = new EnemyAgent(), Health = 100 };
        // The handler halves the incoming damage from 40 to 20, so health falls from 100 to 80
        // rather than 60.
        using (GameHooks.EnemyDamageReceived.Before(call => call.Damage /= 2))
            damage.ProcessReceivedDamage(40, null, default, default, default, false, 0, 1, default, 0);
        Assert.Equal(80, damage.Health);
    }

    [Fact]
    public void HibernateWakeActivatedSkipCancelsTheWakeUp()
    {
        var wake = new ES_HibernateWakeUp();
        // The predicate is true for a distance of 5, so the wake-up is cancelled while the handler
        // is registered. After disposal, the same call activates, which shows that the skip ended
        // with its scope.
        using (GameHooks.HibernateWakeActivated.Skip(call => call.distance < 10))
            wake.ActivateState(5, 0.5f, false);
        Assert.False(wake.Activated);
        wake.ActivateState(5, 0.5f, false);
        Assert.True(wake.Activated);
    }

    [Fact]
    public void ExpeditionSuccessCheckSkipMakesTheCheckFalse()
    {
        // With the objectives done, the check returns true when no handler is registered. The skip
        // is what turns it false.
        WardenObjectiveManager.ObjectivesDone = true;
        using (GameHooks.ExpeditionSuccessCheck.Skip(_ => true))
            Assert.False(WardenObjectiveManager.CheckExpeditionSuccess());
        Assert.True(WardenObjectiveManager.CheckExpeditionSuccess());
    }

    [Fact]
    public void SurvivalWaveStartedBeforeCanRefuseAWave()
    {
        var mastermind = new Mastermind();
        // Refusing the wave makes TriggerSurvivalWave return false and give 0 as the event id, and
        // no wave is recorded.
        using (GameHooks.SurvivalWaveStarted.Before(wave => wave.Refuse()))
        {
            Assert.False(mastermind.TriggerSurvivalWave(null, 1, 2, out var eventId, default, 0, 10, default, false, false, default, null));
            Assert.Equal(0, eventId);
        }
        Assert.Empty(mastermind.Waves);
    }

    [Fact]
    public void ReactorMessageBeforeRewritesTheText()
    {
        var reactor = new LG_WardenObjective_Reactor();
        // The handler replaces the message argument before the game stores it, so "STARTUP"
        // becomes "REACTOR STARTUP".
        using (GameHooks.ReactorMessage.Before(call => call.Message = "REACTOR " + call.Message))
            reactor.SetGUIMessage(true, "STARTUP", "", "");
        Assert.Equal("REACTOR STARTUP", reactor.Message);
    }

    [Fact]
    public void BulletWeaponFireSkipKeepsTheRound()
    {
        // While skipped, a shot leaves the clip at 3; after disposal, one shot takes it from 3 to
        // 2.
        var gun = new global::Gear.BulletWeapon { CurrentClip = 3 };
        using (GameHooks.Fire.BulletWeapon.Skip(_ => true))
            gun.Fire();
        Assert.Equal(3, gun.CurrentClip);
        gun.Fire();
        Assert.Equal(2, gun.CurrentClip);
    }

    [Fact]
    public void BackpackDeployedSkipSkipsTheDeploy()
    {
        var backpack = new PlayerBackpack();
        backpack.Slots[(int)InventorySlot.GearClass] = new BackpackItem();
        // This skips from inside a Before handler by calling call.Skip, instead of using the Skip
        // predicate form.
        using (GameHooks.BackpackDeployed.Before(call => call.Skip()))
            backpack.SetDeployed(InventorySlot.GearClass, true);
        Assert.False(backpack.IsDeployed(InventorySlot.GearClass));
        backpack.SetDeployed(InventorySlot.GearClass, true);
        Assert.True(backpack.IsDeployed(InventorySlot.GearClass));
    }

    [Fact]
    public void LocalItemHeldHideMakesHasItemLocalFalse()
    {
        // The local backpack is given an item in GearClass, so the unhooked query returns true
        // before Hide is registered.
        PlayerBackpackManager.LocalBackpack = new PlayerBackpack();
        PlayerBackpackManager.LocalBackpack.Slots[(int)InventorySlot.GearClass] = new BackpackItem();
        Assert.True(PlayerBackpackManager.HasItem_Local(InventorySlot.GearClass));
        // Hide changes only what the local query reports. The backpack is untouched, as the true
        // result after disposal shows.
        using (GameHooks.LocalItemHeld.Hide(slot => slot == InventorySlot.GearClass))
            Assert.False(PlayerBackpackManager.HasItem_Local(InventorySlot.GearClass));
        Assert.True(PlayerBackpackManager.HasItem_Local(InventorySlot.GearClass));
    }

    [Fact]
    public void LevelEndedAndCheckpointEventsFireFromTheGameApi()
    {
        var heard = new List<string>();
        // Each handler records one word. The checks only test that each word is present, not their
        // order or count.
        Action ended = () => heard.Add("ended"), reached = () => heard.Add("reached"), reloaded = () => heard.Add("reloaded");
        GameEvents.LevelEnded += ended;
        GameEvents.CheckpointReached += reached;
        GameEvents.CheckpointReloaded += reloaded;
        // Removing the handlers in finally keeps them off the shared static events for later
        // tests, even if one of the calls throws.
        try
        {
            LevelAPI.LevelCleanup();
            EventAPI.CheckpointReached();
            EventAPI.CheckpointReloaded();
        }
        finally
        {
            GameEvents.LevelEnded -= ended;
            GameEvents.CheckpointReached -= reached;
            GameEvents.CheckpointReloaded -= reloaded;
        }
        Assert.Contains("ended", heard);
        Assert.Contains("reached", heard);
        Assert.Contains("reloaded", heard);
    }

    [Fact]
    public void FactoryBuildDoneRunsItsHandlers()
    {
        var runs = 0;
        // With both handlers registered, one Invoke adds 1 + 10 = 11. The second Invoke runs after
        // both are disposed and adds nothing, so the total stays 11.
        using (FactoryEvents.OnBuildDone(() => runs++))
        using (FactoryEvents.OnBuildDone(() => runs += 10))
            LG_Factory.OnFactoryBuildDone.Invoke();
        LG_Factory.OnFactoryBuildDone.Invoke();
        Assert.Equal(11, runs);
    }

    [Fact]
    public void AThrowingHandlerIsReportedAndTheGameMethodStillRuns()
    {
        // The error lines go to BepInEx's log, where the plug-in's logger writes.
        using var errors = new LogLines(LogLevel.Error);
        var detection = new ES_Hibernate();
        // The handler throws, yet the test expects that the game method still ran (Detecting is
        // true) and that the error was logged with the code core-bracket-handler-failed and the
        // exception's message.
        using (GameHooks.HibernateDetectionStarted.Before(_ => throw new InvalidOperationException("mod fault")))
            detection.DoStartDetection();
        Assert.True(detection.Detecting);
        Assert.Contains(errors.Lines, line => line.Contains("core-bracket-handler-failed") && line.Contains("mod fault"));
    }
}
