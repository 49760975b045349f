namespace ForgeUI;

using System;
using ForgeCore;

/// <summary>
/// Per-frame UIKit work, run next to the rest of UI.
/// </summary>
internal static class UIKitFrame
{
    /// <summary>
    /// Whether the player is playing, tracked across frames: the corner menus are hidden on the edge
    /// into play so they never cover the objectives panel, and return when play ends.
    /// </summary>
    private static bool _playing;

    /// <summary>
    /// Whether the player is playing: in a level with the first-person focus, not staring at a lobby, the
    /// title or a menu.
    /// </summary>
    internal static bool InPlay() =>
        GameEventSources.InLevel && Frame.Focus == eFocusState.FPS;

    /// <summary>
    /// The frame's UI work, in order: language and input, the menus, dialogs and HUD, the objectives
    /// reading, and last the picker.
    /// </summary>
    internal static void Update()
    {
        // The language before the popups too, so the file-read notice follows a switch and shows in the
        // new language.
        Language.Update();
        KeyBinds.Update();
        SettingsPages.Update();
        Input.PruneDestroyed();
        // The menu hides on the edge into play rather than from a frame state's enter handler.
        bool playing = InPlay();
        // Outside play the lobby buttons and menu bar update every frame; in play they only get
        // hidden once, on the frame play starts.
        if (!playing)
        {
            LobbyButtons.Update();
            MenuBar.Update();
        }
        else if (!_playing)
        {
            MenuBar.Hidden();
        }

        // Stored after the edge test, so the hide fires on exactly one frame per entry into play.
        _playing = playing;
        ConfirmDialogs.Update();
        HudFocus.Update();
        Hud.Update();
        LobbyStrips.Update();
        // The objectives reading runs only while the objectives patch group is in.
        if (PatchGroups.Has(PatchGroup.Objectives))
        {
            UIKit.ObjectivesReading.Tick();
        }

        // Last in the frame: every screen has moved and the HUD has just shown or hidden this frame's
        // pin before the pin takes the crosshair.
        Picker.Tick();
    }

    /// <summary>
    /// Late: the crosshair pin, after scene and UI, then the HUD, the gear icons and the screen effects.
    /// </summary>
    /// <remarks>
    /// The pin cannot be a screen: ForgeCore draws nothing in a crosshair hide state or over the tooltip
    /// overlay, and the picking prompt is the tooltip.
    /// </remarks>
    internal static void LateUpdate()
    {
        // The pin goes first so the HUD and crosshair attachments that follow see where it landed
        // this frame.
        Picker.Pin();
        GameHud.LateUpdate();
        CrosshairAttachments.LateUpdate();
        // Each of the last two steps is caught on its own, so a throw in the gear icons still lets
        // the screen effects draw, and each failure logs under its own id.
        try
        {
            GearIcons.Update();
        }
        catch (Exception error)
        {
            Plugin.Error("ui-gear-icon-update-failed", "Gear icon update failed: " + error);
        }

        try
        {
            ScreenStack.Tick();
        }
        catch (Exception error)
        {
            Plugin.Error("ui-screen-effect-stack-update-failed", "Screen effect stack update failed: " + error);
        }
    }
}
