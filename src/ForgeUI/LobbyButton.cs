using System;
using CellMenu;

namespace ForgeUI;

/// <summary>
/// A button a mod puts on each lobby bar (UIKitMod.AddLobbyButton): a copy of the bar's APPAREL button with the
/// mod's title, in the area it asks for. By default it shows on the local player's bar only.
/// </summary>
public sealed class LobbyButton
{
    private readonly UIKitMod _mod;
    private readonly Action<CM_PlayerLobbyBar> _onClick;

    internal LobbyButton(UIKitMod mod, string id, UIText title, Action<CM_PlayerLobbyBar> onClick)
    {
        _mod = mod;
        Id = id;
        Title = title;
        _onClick = onClick;
    }

    /// <summary>The button's full id: its mod's id and its own name.</summary>
    public string Id { get; }

    /// <summary>What the button says.</summary>
    public UIText Title { get; set; }

    /// <summary>What its tooltip says while the pointer is over it; null for none.</summary>
    public UIText? Tooltip { get; set; }

    /// <summary>Where it goes on the bar: under APPAREL, right of the player's panel or above it.</summary>
    public LobbyArea Area { get; set; } = LobbyArea.Below;

    /// <summary>Its share of the APPAREL button's width.</summary>
    public LobbyWidth Width { get; set; } = LobbyWidth.Full;

    /// <summary>On which bars it shows; null shows it on the local player's bar.</summary>
    public Func<CM_PlayerLobbyBar, bool>? Visible { get; set; }

    /// <summary>A short note shown beside the title, asked once a frame; null for none.</summary>
    public Func<string>? Note { get; set; }

    /// <summary>Whether it shows while the bar's APPAREL button is hidden.</summary>
    public bool WithoutApparel { get; set; }

    /// <summary>The frame the note was last asked in, and what it said.</summary>
    internal int NoteFrame = -1;
    internal string? NoteValue;

    /// <summary>The title in the language shown.</summary>
    internal string ShownTitle => (Title ?? UIText.Empty).In(_mod.Texts);

    /// <summary>The tooltip in the language shown, or null.</summary>
    internal string? ShownTooltip => Tooltip?.In(_mod.Texts);

    /// <summary>A press on the button on a bar.</summary>
    internal void OnClick(CM_PlayerLobbyBar bar) => _onClick(bar);

    /// <summary>Takes the button off every bar.</summary>
    public void Remove() => LobbyButtons.Remove(this);
}
