using System.Security.Cryptography;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using ForgeVisual;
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
/// file is written first, so the bound settings come from it, ForgeVisual's shader bundles are given their
/// shaders and ForgeUI's font bundle its fonts.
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
                // ForgeVisual's shaders are art: the stand-in bundles read from its embedded placeholders are given the
                // shader assets the code asks for, before anything loads them.
                Contents(ShaderBundle.Read(), ShaderBundle.ParticleAsset, ShaderBundle.MarkerAsset, ShaderBundle.OutlineAsset,
                    ShaderBundle.ProceduralAsset, ShaderBundle.ToonForwardAsset, ShaderBundle.ToonDeferredAsset,
                    ShaderBundle.ToonOverlayAsset, ShaderBundle.LitCutoutAsset);
                Contents(ZoneShaderBytes.Read(), "Assets/TriggerZone.shader");
                // ForgeUI's fonts are art too: its placeholder font bundle, copied beside the assembly, holds them.
                Fonts("Rajdhani-Medium.ttf", "Rajdhani-SemiBold.ttf", "ForgeUISymbols-Medium.ttf", "ForgeUISymbols-SemiBold.ttf",
                    "GlowSansSC-Condensed-Medium-common.ttf", "GlowSansSC-Condensed-Bold-common.ttf", "Barlow-Light.ttf",
                    "Barlow-Medium.ttf", "NotoSerifRegular.ttf", "NotoSerifSemiBold.ttf", "NotoSerifSCRegularcommon.ttf",
                    "NotoSerifSCSemiBoldcommon.ttf", "SairaSemiCondensed-Medium.ttf", "SairaSemiCondensed-SemiBold.ttf",
                    "SairaStencilOne-Regular.ttf");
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

    private static void Contents(byte[] bytes, params string[] shaders)
    {
        var assets = new Dictionary<string, UnityEngine.Object>();
        foreach (var name in shaders) assets[name] = new Shader { name = name };
        AssetBundle.Memory[Convert.ToHexString(SHA256.HashData(bytes))] = assets;
    }

    private static void Fonts(params string[] files)
    {
        var bundle = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "fonts", "ForgeUI-fonts.bundle");
        var assets = new Dictionary<string, UnityEngine.Object>();
        foreach (var file in files) assets["Assets/Fonts/" + file] = new Font { name = Path.GetFileNameWithoutExtension(file) };
        AssetBundle.Files[Path.GetFullPath(bundle)] = assets;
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
