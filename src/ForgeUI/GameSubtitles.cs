using HarmonyLib;

namespace ForgeUI;

/// <summary>
/// The mission's subtitle as the game shows it: who speaks, the line, and whether it is up.
/// <see cref="Version"/> moves with each new line.
/// </summary>
public sealed class GameSubtitles
{
    internal GameSubtitles() { }

    public int Version { get; private set; }
    public string Speaker { get; private set; } = "";
    public string Text { get; private set; } = "";
    public bool Visible { get; private set; }

    [PatchGroup(PatchGroup.Subtitles)]
    [HarmonyPatch(typeof(PUI_Subtitles), nameof(PUI_Subtitles.ShowSubtitle))]
    private static class Shown
    {
        private static void Postfix(string speaker, string text)
        {
            var r = UIKit.Subtitles;
            r.Speaker = speaker ?? "";
            r.Text = text ?? "";
            r.Visible = true;
            r.Version++;
        }
    }

    [PatchGroup(PatchGroup.Subtitles)]
    [HarmonyPatch(typeof(PUI_Subtitles), nameof(PUI_Subtitles.HideSubtitle))]
    private static class Hidden
    {
        private static void Postfix() => UIKit.Subtitles.Visible = false;
    }
}
