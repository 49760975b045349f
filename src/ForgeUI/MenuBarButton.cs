using System;

namespace ForgeUI;

/// <summary>A mod's button on the main menu's bar (UIKitMod.AddMenuButton): pressed, it opens the mod's screen.</summary>
public sealed class MenuBarButton
{
    internal MenuBarButton(UIKitMod mod, string id, UIText title, Action<MenuScreen> buildScreen)
    {
        Mod = mod;
        Id = id;
        Title = title;
        BuildScreen = buildScreen;
    }

    /// <summary>The button's full id.</summary>
    public string Id { get; }

    /// <summary>The mod whose button it is.</summary>
    internal UIKitMod Mod { get; }

    /// <summary>What the button says.</summary>
    public UIText Title { get; }

    /// <summary>Fills the screen each time it is built.</summary>
    internal Action<MenuScreen> BuildScreen { get; }

    /// <summary>Whether its screen is open.</summary>
    public bool IsOpen => MenuScreens.IsOpen(this);

    /// <summary>Opens its screen; false when it could not be shown.</summary>
    public bool Open() => MenuScreens.Open(this);

    /// <summary>Takes the button off the bar, closing its screen.</summary>
    public void Remove() => MenuBar.Remove(this);
}
