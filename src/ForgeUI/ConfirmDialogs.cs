using ForgeCore;
using ForgeUI.Internal;

namespace ForgeUI;

/// <summary>
/// The questions mods ask the player, one at a time: in a level on a HUD panel answered with two keys, in the
/// menus in a window on the game's menu bar.
/// </summary>
internal static class ConfirmDialogs
{
    internal static readonly ConfirmQueue Queue = new();

    private static KeyAction? _yes, _no;
    private static ConfirmView? _view;

    /// <summary>Whether the question is asked in a level, on the HUD, rather than on the menu bar.</summary>
    internal static bool InLevel => GameEventSources.InLevel;

    /// <summary>The names of the keys that answer in a level.</summary>
    internal static string YesKey => _yes?.Name ?? "";
    internal static string NoKey => _no?.Name ?? "";

    /// <summary>The two answer keys, on the key-mapping page with ForgeCore's other keys.</summary>
    internal static void RegisterKeys()
    {
        _yes ??= UIKit.Kit.AddKey("Confirm.Yes", "keys.confirm.yes", new KeyChord("Y"));
        _no ??= UIKit.Kit.AddKey("Confirm.No", "keys.confirm.no", new KeyChord("N"));
    }

    /// <summary>Asks a question; it waits behind any asked before it.</summary>
    internal static void Ask(ConfirmQuestion question) => Queue.Add(question);

    /// <summary>Each frame: the question shown where the player is, and the keys that answer it in a level.</summary>
    internal static void Update()
    {
        if (!Queue.Showing || InLevel)
        {
            if (ConfirmWindow.Open) ConfirmWindow.Close();
        }
        if (!Queue.Showing) return;
        if (!InLevel)
        {
            ConfirmWindow.Follow();
            return;
        }

        _view ??= Hud.Add(ModIds.Join(Plugin.Id, "Confirm"), new ConfirmView(), new HudSlot(HudRegion.CenterBanner, 100));
        // The keys answer only while the panel is on screen.
        if (!ConfirmView.Drawn) return;
        if (_yes != null && _yes.Pressed) Queue.Answer(ConfirmAnswer.Confirm);
        else if (_no != null && _no.Pressed) Queue.Answer(ConfirmAnswer.Cancel);
    }
}
