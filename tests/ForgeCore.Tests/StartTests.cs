using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using Xunit;

namespace ForgeCore.Tests;

// The plug-in starts in the stand-in host, and its frames run every part.
public class StartTests
{
    [Fact]
    public void LoadGoesThroughAndTheFramesRunEveryPart()
    {
        PluginStart.Ensure();
        Assert.True(IL2CPPChainloader.Instance.Plugins.ContainsKey(Plugin.Id));
        Assert.True(ForgeAudio.AudioKit.Ready);
        Assert.NotNull(ForgeVisual.Plugin.Logger);
        Assert.Single(UnityEngine.Object.FindObjectsOfType<CoreDriver>());

        // Every part bound its settings into the one config file.
        var config = File.ReadAllText(Path.Combine(Paths.ConfigPath, Plugin.Id + ".cfg"));
        foreach (var section in new[] { "[Logging]", "[Language]", "[Hud]", "[Volume]", "[Culling]", "[Outlines]" })
            Assert.Contains(section, config);

        // Frames advance the core's clock and reach each part without a part failing.
        using var failures = new LogLines(LogLevel.Error);
        var count = Frame.Count;
        PluginStart.Frames(3);
        Assert.Equal(count + 3, Frame.Count);
        Assert.DoesNotContain(failures.Lines, line => line.Contains("core-frame-update-failed"));
    }
}
