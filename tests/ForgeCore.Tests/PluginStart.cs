using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using GTFO.API;
using SNetwork;
using UnityEngine;
using Xunit;

// The tests share the game's statics and the one plug-in, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ForgeCore.Tests;

/// <summary>
/// Starts the plug-in once, the way the start does (example/Program.cs): BepInEx's paths under a new folder, a
/// two-player session that this machine hosts, the chainloader's load of ForgeCore.dll, then frames. The config
/// file is written first, so the bound settings come from it.
/// </summary>
internal static class PluginStart
{
    internal static readonly SNet_Player Host = new() { Lookup = 1, NickName = "player 1", IsLocal = true };
    internal static readonly SNet_Player Peer = new() { Lookup = 2, NickName = "player 2" };
    internal static readonly SNet_SessionHub Hub = new();
    private static readonly object Gate = new();
    private static NetworkAPI.Install _install;

    internal static void Ensure()
    {
        lock (Gate)
        {
            if (_install == null)
            {
                Paths.SetRoot(Path.Combine(Path.GetTempPath(), "forge-tests-" + Guid.NewGuid().ToString("N")));
                File.WriteAllText(Path.Combine(Paths.ConfigPath, Plugin.Id + ".cfg"), "[Volume]\nMaster = 0.8\nWeapons = 0.5\n");
                Hub.PlayersInSession.Add(Host);
                Hub.PlayersInSession.Add(Peer);
                // The plug-in's node registers its events in an install of its own, apart from other tests' nodes.
                _install = new NetworkAPI.Install();
                Enter();
                IL2CPPChainloader.Instance.LoadPlugins(typeof(Plugin).Assembly);
                Frames(3);
            }
            Enter();
        }
    }

    /// <summary>The game's statics read as this machine's: it is player 1 and hosts.</summary>
    internal static void Enter()
    {
        if (_install != null)
            NetworkAPI.Current = _install;
        SNet.LocalPlayer = Host;
        SNet.Master = Host;
        SNet.SessionHub = Hub;
    }

    internal static void Frames(int count, float step = 1f / 60)
    {
        for (var i = 0; i < count; i++)
            EngineLoop.RunFrame(step);
    }

    /// <summary>Moves the game to a state, as its state machine does, and runs a frame.</summary>
    internal static void State(eGameStateName next)
    {
        var was = GameStateManager.CurrentStateName;
        GameStateManager.CurrentStateName = next;
        EventAPI.GameStateChanged(was, next);
        Frames(1);
    }
}

/// <summary>The lines of BepInEx's log, at the level given and above, from its making until it is disposed.</summary>
internal sealed class LogLines : ILogListener
{
    public readonly List<string> Lines = new();

    internal LogLines(LogLevel filter)
    {
        LogLevelFilter = filter;
        lock (Logger.Listeners) Logger.Listeners.Add(this);
    }

    public LogLevel LogLevelFilter { get; }
    public void LogEvent(object sender, LogEventArgs eventArgs) { lock (Lines) Lines.Add(eventArgs.Data?.ToString()); }
    public void Dispose() { lock (Logger.Listeners) Logger.Listeners.Remove(this); }
}
