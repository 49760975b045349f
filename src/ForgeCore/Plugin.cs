/*
 * Sets up the whole mod in one Load pass. It wires settings and logging, the patch resolver, the
 * store and cache paths, and the network node. It then subscribes to level build, cleanup and
 * checkpoint events and starts the item, progression and replication hooks. After that it loads
 * the interface, audio and visual plugins, each under a timing mark. Last, it adds CoreDriver,
 * which drives all of these every frame.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using GTFO.API;
using HarmonyLib.Public.Patching;

namespace ForgeCore;

[BepInPlugin(Id, "Forge Core", Version)]
[BepInDependency("dev.gtfomodding.gtfo-api", ">=0.6.1")]
internal sealed class Plugin : BasePlugin
{
    /// <summary>
    /// This id also keys the settings, the log sink and the Frame update owner.
    /// </summary>
    internal const string Id = "EvtaNix.ForgeCore";
    internal const string Version = "1.1.2";

    internal static ModLog Logger { get; private set; }

    public override void Load()
    {
        // The plugin's own log source is captured for Notice and for the sink of this plugin's own
        // id.
        var own = Log;

        // Information lines reach the BepInEx log only while developer logging is on.
        void Notice(string message)
        {
            if (ForgeCore.Log.Developer)
            {
                own.LogInfo(message);
            }
        }

        // The using disposes the timing object when Load returns.
        using var timing = new StartupTiming(Id, Notice, "load");
        Settings.Adopt(Id, Config);
        var development = DevelopmentInstalled();
        ForgeCore.Log.DevelopmentInstalled = development;
        // Developer logging is forced on while the development package is installed; the change
        // callback ORs in that flag, so turning the setting off cannot clear it.
        ForgeCore.Log.Developer = development || Settings.Bind<bool>(Id, "Logging", "DeveloperLogs", false,
            "Write Forge's information and debug lines (startup timings, progress, routine reports) to the BepInEx log. Off: only warnings and errors. Always on while ForgeDevelopment is installed.",
            on => ForgeCore.Log.Developer = on | development).Value;
        // The sink for this plugin's id reuses its own source; any other id gets a newly created
        // source on each call.
        ForgeCore.Log.Sinks = id =>
        {
            var source = id == Id ? own : BepInEx.Logging.Logger.CreateLogSource(id);
            return message => source.LogError(message);
        };
        // Logger is created only after Sinks has been assigned.
        Logger = ForgeCore.Log.For(Id);

        PatchManager.ResolvePatcher += Hooks.Resolve;
        SharedNativeBodies.Notice = Notice;
        var mismatch = HookBridgeBackend.Mismatch();
        if (mismatch != null)
        {
            Logger.ErrorOnce("core-hook-bridge-mismatch", mismatch);
        }

        Store.Root = Path.Combine(Paths.BepInExRootPath, "ForgeCore", "Store");
        FileHashes.CacheFile = Path.Combine(Paths.CachePath, "ForgeCore", "file-sha256.txt");
        // The store is also flushed at process exit, besides in CoreDriver.OnDestroy.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Store.Flush();

        // The node's clock reads the scaled Time.time.
        Net.Node = new NetNode(new GtfoTransport(), Id) { Clock = () => UnityEngine.Time.time };
        Net.Notice = Notice;
        OwnHits.Open();
        LevelAPI.OnBuildStart += () => Net.Node.NoteWorld(NetWorldReason.Build);

        Patches.CheckTargets();
        // The full hook check waits until the chainloader has finished loading every plugin.
        IL2CPPChainloader.Instance.Finished += Hooks.CheckAll;
        // The shut hook is only ensured when HoldPoint calls this delegate.
        HoldPoint.NeedShutHook = () => Patches.Ensure("HoldPoint.Shut", typeof(HoldPointShutHook));

        LevelAPI.OnBuildDone += Level.ReadDimensions;
        // On level cleanup, per-level state is dropped and the dimensions are reset to 0.
        LevelAPI.OnLevelCleanup += () =>
        {
            Level.SetDimensions(0UL);
            StackedVolumes.Clear();
            HoldPoint.ForgetAll();
            InputLease.ReleaseAll();
            CameraLease.ReleaseAll();
            Enemies.Clear();
            SpecialSlot.Local.Clear();
            Gear.ForgetToolSlotSentries();
            PlayerNoise.Clear();
        };
        EventAPI.OnCheckpointReached += SpecialSlotHooks.CheckpointReached;
        EventAPI.OnCheckpointReloaded += SpecialSlotHooks.CheckpointReloaded;

        // A failing start is logged, and Load carries on.
        try
        {
            ItemSpawnHook.Start();
        }
        catch (Exception e)
        {
            Logger.Error("core-items-spawned-hook",
                "The Items.Spawned hook could not be put on; handlers of Items.Spawned will not run: " + e);
        }
        try
        {
            Progression.Start();
        }
        catch (Exception e)
        {
            Logger.Error("core-progression-hook",
                "Local progress could not be put on; Rundowns show the drop server's progress: " + e);
        }

        ReplicationMisses.Start(message => own.LogInfo(message));
        BorkenCells.Start();
        GameEventSources.Start();
        Frame.Stamp();

        timing.Mark("ui");
        ForgeUI.Plugin.Notice = Notice;
        ForgeUI.Plugin.Load();
        timing.Mark("audio");
        ForgeAudio.Plugin.Load();
        timing.Mark("visual");
        ForgeVisual.Plugin.Notice = Notice;
        ForgeVisual.Plugin.Load();

        // The driver is added last, after every part it updates has loaded.
        AddComponent<CoreDriver>();
        timing.Complete("loaded");
    }

    /// <summary>
    /// Returning false reports that the plugin cannot be unloaded.
    /// </summary>
    public override bool Unload() => false;

    // Whether the development package is among the plugins.
    private static bool DevelopmentInstalled()
    {
        try
        {
            // The search includes subfolders, and any single match counts.
            return Directory.EnumerateFiles(Paths.PluginPath, "ForgeDevelopment.Native.dll", SearchOption.AllDirectories).Any();
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            // IO and access errors count as not installed; other exceptions propagate.
            return false;
        }
    }
}
