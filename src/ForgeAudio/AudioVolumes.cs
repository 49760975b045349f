using BepInEx.Configuration;
using UnityEngine;

namespace ForgeAudio;

/// <summary>The kit's volume sliders on the game's Sound page: the master and one per category,
/// over Plugin's config entries. A drag changes the value at once; the file is written once the
/// sliders have rested for a second, or on a reset.</summary>
internal static class AudioVolumes
{
    internal sealed record Control(string Id, string TextKey, Func<float> Get, Action<float> Set);

    private const float SaveAfter = 1f;
    private static bool _unsaved;
    private static float _changedAt;

    internal static readonly IReadOnlyList<Control> Controls = Build();

    private static Control[] Build()
    {
        var controls = new Control[10];
        controls[0] = Over("master", () => Plugin.MasterVolume);
        for (var i = 0; i < 9; i++)
        {
            var category = i;
            controls[i + 1] = Over(AudioCategories.Names[i].ToLowerInvariant(), () => Plugin.CategoryVolume(category));
        }

        return controls;
    }

    private static Control Over(string id, Func<ConfigEntry<float>> entry) =>
        new(id, "volume." + id, () => entry().Value, value =>
        {
            Plugin.SetVolume(entry(), value);
            _unsaved = true;
            _changedAt = Time.unscaledTime;
        });

    /// <summary>The page's reset: every slider back to its default, written at once.</summary>
    internal static void ResetAll()
    {
        foreach (var entry in Entries()) Plugin.SetVolume(entry, (float)entry.DefaultValue);
        _unsaved = false;
        Plugin.SaveVolumes();
    }

    private static IEnumerable<ConfigEntry<float>> Entries()
    {
        yield return Plugin.MasterVolume;
        for (var i = 0; i < 9; i++) yield return Plugin.CategoryVolume(i);
    }

    /// <summary>Writes the file once the sliders have rested.</summary>
    internal static void Tick()
    {
        if (!_unsaved || Time.unscaledTime - _changedAt < SaveAfter) return;
        _unsaved = false;
        Plugin.SaveVolumes();
    }
}
