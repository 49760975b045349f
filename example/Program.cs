// The start. It does the host's part and no more: BepInEx's paths go under a folder (the first argument, or a new
// one under the temp folder), the stand-in chainloader loads ForgeCore.dll, and the stand-in engine runs frames
// while the game stand-in raises what the game raises in one level. Then it prints the files that were written.
using System.Reflection;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using GTFO.API;
using LevelGeneration;
using SNetwork;
using UnityEngine;

var root = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "forge-example-" + Guid.NewGuid().ToString("N"));
Paths.SetRoot(root);

// One player, who hosts the session.
var local = new SNet_Player { Lookup = 1, NickName = "player 1", IsLocal = true };
SNet.LocalPlayer = local;
SNet.Master = local;
SNet.SessionHub = new SNet_SessionHub();
SNet.SessionHub.PlayersInSession.Add(local);

// The game's own settings, as it loads them before any plug-in.
CellSettingsManager.SettingsData = new CellSettingsData
{
    Audio = new CellAudioSettings
    {
        MasterVolume = new(1f), SFXVolume = new(1f), MusicVolume = new(1f), DialogVolume = new(1f), MuteInBackground = new(false),
    },
};

IL2CPPChainloader.Instance.LoadPlugins(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "ForgeCore.dll")));
if (IL2CPPChainloader.Instance.Plugins.Count == 0)
{
    Console.Error.WriteLine("ForgeCore did not load.");
    return 1;
}

void Frames(int count)
{
    for (var i = 0; i < count; i++)
        EngineLoop.RunFrame();
}

void State(eGameStateName next)
{
    var was = GameStateManager.CurrentStateName;
    GameStateManager.CurrentStateName = next;
    EventAPI.GameStateChanged(was, next);
    Frames(10);
}

Frames(10);
State(eGameStateName.Lobby);
// One level: the build, the drop into it, a checkpoint, then the level's end.
LevelAPI.BuildStart();
var floor = new LG_Floor();
floor.m_dimensions.Add(new Dimension { DimensionIndex = eDimensionIndex.Reality });
Builder.CurrentFloor = floor;
Frames(5);
LevelAPI.BuildDone();
State(eGameStateName.StopElevatorRide);
State(eGameStateName.InLevel);
Frames(60);
EventAPI.CheckpointReached();
Frames(60);
State(eGameStateName.Lobby);
LevelAPI.LevelCleanup();
Frames(10);
EngineLoop.Quit();

foreach (var file in Directory.EnumerateFiles(Paths.ConfigPath, "*.cfg")
    .Concat(Directory.Exists(Path.Combine(Paths.BepInExRootPath, "ForgeCore"))
        ? Directory.EnumerateFiles(Path.Combine(Paths.BepInExRootPath, "ForgeCore"), "*", SearchOption.AllDirectories)
        : []))
{
    Console.WriteLine("== " + Path.GetRelativePath(root, file));
    Console.WriteLine(File.ReadAllText(file));
}
return 0;
