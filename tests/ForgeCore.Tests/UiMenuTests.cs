/*
 * Tests ForgeUI's mod-facing pieces against the game's menu classes: localized texts, audio
 * sliders and key rows added to settings pages, a menu-bar screen, lobby buttons, the picker, a
 * confirmation window and a screen message. Helper methods build small object trees that fill only
 * the fields the tests set on each menu component: colliders, labels, backgrounds and tooltips.
 * Each test first registers the mod's item with UIKit or SettingsPages and then has the game build
 * or press the menu. Registration comes first, so the built page already contains ForgeUI's rows.
 * ForgeUI's objects are then located by their ForgeUI.* names with Find, which also searches
 * inactive objects. Several objects are static and shared across tests: the plug-in, the Language
 * setting, keyboard input and the GUI managers. Tests put back what they change, in finally blocks
 * or with Remove.
 */
using System.Reflection;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using CellMenu;
using ForgeUI;
using SNetwork;
using TMPro;
using UnityEngine;
using Xunit;

namespace ForgeCore.Tests;

// ForgeUI part 1, the mods' texts and what they put into the game's menus, over the stand-ins. The plug-in
// is started once (PluginStart); each test builds the stand-in menu it needs (a settings page, a lobby bar, the
// menu bar ...), lets the game do its part (build a page, press an item) and reads what ForgeUI did.
public class UiMenuTests
{
    /// <summary>
    /// A new instance is made for every test, so Ensure runs each time. The plug-in loads once, and
    /// later calls only point the statics back at player 1.
    /// </summary>
    public UiMenuTests() => PluginStart.Ensure();

    /// <summary>A text mesh under a parent.</summary>
    private static TextMeshPro Label(Transform parent, string name)
    {
        var text = new GameObject(name).AddComponent<TextMeshPro>();
        // With worldPositionStays set to false, the label keeps its local position and scale
        // relative to the parent.
        text.transform.SetParent(parent, false);
        return text;
    }

    /// <summary>A settings row of the game: its title, its background, and a control made by addControl.</summary>
    private static GameObject SettingsRow(string name, Action<GameObject> addControl)
    {
        var row = new GameObject(name);
        var item = row.AddComponent<CM_SettingsItem>();
        // Only the collider, title, background and tooltip are set on the settings item; the
        // control's own components are added by addControl.
        item.m_collider = row.AddComponent<BoxCollider2D>();
        item.m_title = Label(row.transform, "title");
        item.m_background = row.AddComponent<SpriteRenderer>();
        item.m_tooltipInfo = new TooltipInfo(0);
        var control = new GameObject("control");
        control.transform.SetParent(row.transform, false);
        addControl(control);
        // The row is left inactive. MainMenu turns its own row back on before handing it to the
        // page.
        row.SetActive(false);
        return row;
    }

    /// <summary>
    /// Wraps the fields in an Il2Cpp list, the form that CreateSubmenu and CreateKeyMappingSubMenu
    /// take.
    /// </summary>
    private static Il2CppSystem.Collections.Generic.List<CellMenu.iSettingsFieldData> Fields(params iSettingsFieldData[] fields)
    {
        var list = new Il2CppSystem.Collections.Generic.List<iSettingsFieldData>();
        foreach (var field in fields) list.Add(field);
        return list;
    }

    private static GameObject Find(Transform root, string name)
    {
        // Passing true includes inactive objects and the root itself. The first object whose name
        // matches is returned, or null if none matches.
        foreach (var transform in root.GetComponentsInChildren<Transform>(true))
            if (transform.gameObject.name == name) return transform.gameObject;
        return null;
    }

    [Fact]
    public void AModsTextsLoadFromItsForgeFilesAndFollowTheLanguageSetting()
    {
        // PluginPath lies under the temporary root that PluginStart set, so each run starts with a
        // fresh folder.
        var folder = Path.Combine(Paths.PluginPath, "Test.Texts");
        Directory.CreateDirectory(Path.Combine(folder, "lang"));
        File.WriteAllText(Path.Combine(folder, "lang", "en.forge"), "{ \"hello\": \"Hello {0}\" }");
        File.WriteAllText(Path.Combine(folder, "lang", "fr.forge"), "{ \"hello\": \"Bonjour {0}\" }");
        // The chainloader knows the mod by its GUID, with its plugin file in that folder.
        var info = new PluginInfo();
        // The property is set by reflection; the path places Test.Texts.dll inside folder, next to
        // its lang subfolder.
        typeof(PluginInfo).GetProperty(nameof(PluginInfo.Location))!.SetValue(info, Path.Combine(folder, "Test.Texts.dll"));
        // The key "Test.Texts" is the same id passed to UIKit.Mod below.
        IL2CPPChainloader.Instance.Plugins["Test.Texts"] = info;

        // UIKit.Texts reads a folder of .forge files directly.
        Assert.Equal("Hello you", UIKit.Texts(Path.Combine(folder, "lang")).Text("hello", "you"));

        // Binds the core's Language setting, with "Auto" as its default; the asserts below show
        // UIKit.Language following its Value.
        var language = Settings.Bind(Plugin.Id, "Language", "Language", "Auto", "", (Action<string>)null);
        var mod = UIKit.Mod("Test.Texts");
        try
        {
            // With "en", the argument "Ada" fills the {0} in "Hello {0}".
            language.Value = "en";
            Assert.Equal("Hello Ada", mod.Text("hello", "Ada"));
            language.Value = "fr";
            Assert.Equal("fr", UIKit.Language);
            Assert.Equal("Bonjour Ada", mod.Text("hello", "Ada"));
            // A key neither file has shows as itself.
            Assert.Equal("missing.key", mod.Text("missing.key"));
        }
        finally
        {
            // Setting the language back to English keeps later tests from reading French texts.
            language.Value = "en";
        }
    }

    [Fact]
    public void AudioSlidersAreCopiedIntoTheSoundPageAndMovingOneCallsTheModsSetter()
    {
        // A value of 0.5 places the handle at 50 on the 0 to 100 range set below.
        float volume = 0.5f;
        // The slider is registered before the page is built, so CreateSubmenu can already add its
        // row.
        Assert.True(SettingsPages.AddAudioSliders("Test.Sliders", "volume.heading",
            [new SettingsSlider("loudness", "volume.master", () => volume, value => volume = value)]));

        // The game builds its Sound page from its settings data: one DigitalGain slider row.
        var prefab = SettingsRow("DigitalGain row", control =>
        {
            var receiver = control.AddComponent<CM_SettingScrollReceiver>();
            var handle = new GameObject("handle").AddComponent<CM_Item>();
            handle.transform.SetParent(control.transform, false);
            receiver.m_handle = handle;
            // The handle's local X range of 0 to 100 is what turns the mod's value into a handle
            // position.
            receiver.m_handleLocalXPosMinMax = new Vector2(0f, 100f);
            receiver.m_progress = Label(control.transform, "progress");
        });
        var page = new GameObject("settings page").AddComponent<CM_PageSettings>();
        // Building the Sound submenu from one DigitalGain field is what brings ForgeUI's slider
        // copies into the window.
        var window = page.CreateSubmenu(eSettingsSubMenuId.Sound,
            Fields(new iSettingsFieldData { SettingID = eCellSettingID.DigitalGain, Title = "Gain", RowPrefab = prefab }));

        // The copies are named ForgeUI.Slider.<mod id>.<key>, and the heading's copy follows the
        // same pattern.
        var copy = Find(window.transform, "ForgeUI.Slider.Test.Sliders.loudness");
        Assert.NotNull(copy);
        Assert.NotNull(Find(window.transform, "ForgeUI.Slider.Test.Sliders.heading"));
        // The copies are listed in the window after the game's row.
        Assert.True(window.m_contentItems.Count >= 3);

        // The handle stands at the mod's value; a scroll moves it and the value goes to the mod's setter.
        var slider = copy.GetComponentInChildren<CM_SettingScrollReceiver>(true);
        // 0.5 across the 0 to 100 range gives 50, compared to three decimal places.
        Assert.Equal(50f, slider.m_handle.transform.localPosition.x, 3);
        // A scroll delta of -10 moves the value from 0.5 to 0.6, and the setter stores it in
        // volume.
        slider.DoScrollDelta(-10f);
        Assert.Equal(0.6f, volume, 3);
    }

    [Fact]
    public void AKeyActionReadsPressedOnItsKeyAndTheKeyMappingPageGetsItsRow()
    {
        // The action's key is J, and its Name below reads "J".
        var jump = UIKit.Mod("Test.Keys").AddKey("Jump", "test.jump", new KeyChord("J"));
        Assert.NotNull(jump);
        try
        {
            // Input.Held lists the keys read as down. One frame later, Pressed and Held are both
            // true; after a second frame, Pressed is false while the key is still held, so Pressed
            // lasts one frame.
            UnityEngine.Input.Held.Add(KeyCode.J);
            PluginStart.Frames(1);
            Assert.True(jump.Pressed);
            Assert.True(jump.Held);
            PluginStart.Frames(1);
            Assert.False(jump.Pressed);
        }
        finally
        {
            // Releasing J in finally, and running one frame, keeps the key from staying down in
            // later tests.
            UnityEngine.Input.Held.Remove(KeyCode.J);
            PluginStart.Frames(1);
        }
        // Released is read after the frame in which the key went up.
        Assert.True(jump.Released);

        // The game builds its key-mapping page from one key row; the mods' actions are listed after it.
        var prefab = SettingsRow("key row", control =>
        {
            var field = control.AddComponent<CM_SettingKeyBindingField>();
            field.m_valueText = Label(control.transform, "key");
            field.m_background = control.AddComponent<SpriteRenderer>();
        });
        var page = new GameObject("key page").AddComponent<CM_PageSettings>();
        // The key-mapping submenu gets a row named ForgeUI.Key.<action id>, listed after the
        // game's Jump row.
        var window = page.CreateKeyMappingSubMenu(eSettingsSubMenuId.KeyMapping,
            Fields(new iSettingsFieldData { Title = "Jump", RowPrefab = prefab, action = InputAction.Jump }));
        var row = Find(window.transform, "ForgeUI.Key." + jump.Id);
        Assert.NotNull(row);
        Assert.Equal("J", jump.Name);
    }

    /// <summary>The main menu with its settings page built: a section button, a window with one row, and a menu bar.</summary>
    private static (CM_PageSettings Page, GameObject Section) MainMenu()
    {
        var layer = new GameObject("main menu").AddComponent<MainMenuGuiLayer>();
        // The settings page is registered on the main menu layer under CMP_SETTINGS.
        GuiManager.MainMenuLayer = layer;
        var page = new GameObject("CM_PageSettings").AddComponent<CM_PageSettings>();
        page.transform.SetParent(layer.transform, false);
        layer.Pages[eCM_MenuPage.CMP_SETTINGS] = page;
        var holder = new GameObject("holder").AddComponent<RectTransform>();
        holder.transform.SetParent(page.transform, false);
        // The section button goes under this holder, and the screen's rows are searched for under
        // it later.
        page.m_movingContentHolder = holder;

        var section = new GameObject("CM_ButtonFramed Graphics");
        section.transform.SetParent(holder, false);
        var button = section.AddComponent<CM_Item>();
        button.m_collider = section.AddComponent<BoxCollider2D>();
        button.m_text = Label(section.transform, "text");
        button.m_tooltipInfo = new TooltipInfo(0);

        var row = SettingsRow("settings row", _ => { });
        // Unlike the other settings rows, this one is active before the page builds from it.
        row.SetActive(true);
        page.CreateSubmenu(eSettingsSubMenuId.AdvancedGraphics,
            Fields(new iSettingsFieldData { Title = "Row", RowPrefab = row }));
        return (page, section);
    }

    [Fact]
    public void AMenuBarButtonOpensItsScreenWithTheModsRowsAndCloseGivesThePageBack()
    {
        var (page, section) = MainMenu();
        // The build callback fills the screen with one window holding one row.
        var button = UIKit.Mod("Test.Menus").AddMenuButton("Screen", UIText.Plain("MY MOD"),
            screen => screen.AddWindow(UIText.Plain("Window"), 600f).AddRow(UIText.Plain("a row")));
        Assert.NotNull(button);

        // Open returns true, and IsOpen reads true while the screen is up.
        Assert.True(button.Open());
        Assert.True(button.IsOpen);
        var row = Find(page.m_movingContentHolder, "ForgeUI.ScreenRow");
        Assert.NotNull(row);
        Assert.Contains("a row", row.GetComponent<CM_SettingsItem>().GetComponentInChildren<TextMeshPro>(true).text);
        // The page's own content is put away while the screen is up.
        Assert.False(section.activeSelf);

        // Closing brings the page's section back, and Remove then unregisters the button so later
        // tests do not see it.
        MenuScreens.Close();
        Assert.False(button.IsOpen);
        Assert.True(section.activeSelf);
        button.Remove();
    }

    /// <summary>A loadout page with the local player's lobby bar and its APPAREL button.</summary>
    private static CM_PlayerLobbyBar LobbyBar()
    {
        var page = new GameObject("loadout page").AddComponent<CM_PageLoadout>();
        // Marks this page as the active loadout page and sets it as CM_PageLoadout.Current.
        page.m_isActive = true;
        CM_PageLoadout.Current = page;
        var bar = new GameObject("lobby bar").AddComponent<CM_PlayerLobbyBar>();
        bar.transform.SetParent(page.transform, false);
        // The bar belongs to SNet.LocalPlayer, which PluginStart.Enter sets to player 1.
        bar.m_player = SNet.LocalPlayer;
        var apparel = new GameObject("APPAREL").AddComponent<CM_LobbyScrollItem>();
        apparel.transform.SetParent(bar.transform, false);
        apparel.m_collider = apparel.gameObject.AddComponent<BoxCollider2D>();
        apparel.m_collider.size = new Vector2(200f, 60f);
        apparel.m_parentBar = bar;
        apparel.m_nameText = Label(apparel.transform, "name");
        apparel.gameObject.AddComponent<SpriteRenderer>();
        // The APPAREL button is set as the bar's clothes button.
        bar.m_clothesButton = apparel;
        page.m_playerLobbyBars = new[] { bar };
        return bar;
    }

    [Fact]
    public void ALobbyButtonAppearsOnTheLobbyBarAndAPressCallsItsOnClick()
    {
        var bar = LobbyBar();
        CM_PlayerLobbyBar pressedOn = null;
        var button = UIKit.Mod("Test.Lobby").AddLobbyButton("Gear", UIText.Plain("GEAR"), b => pressedOn = b);
        Assert.NotNull(button);
        try
        {
            // Update is called directly, so the copy is placed without running frames.
            LobbyButtons.Update();
            var copy = Find(bar.transform, "ForgeUI.LobbyButton." + button.Id);
            Assert.NotNull(copy);
            Assert.True(copy.activeSelf);

            // Pressing the copy passes the bar it sits on to the mod's callback.
            copy.GetComponent<CM_LobbyScrollItem>().OnBtnPress();
            Assert.Same(bar, pressedOn);

            // A page whose root is gone measures nothing and still ends its pass.
            var gone = new MenuCanvas(bar.transform, "gone", copy.AddComponent<SpriteRenderer>(), Label(bar.transform, "source"), 0);
            // The root is destroyed before Begin, so the pass runs with nothing to measure and the
            // width comes out as 0.
            UnityEngine.Object.Destroy(gone.Root);
            gone.Begin();
            Assert.Equal(0f, gone.TextWidth("GEAR", 10f));
            gone.End();
        }
        finally
        {
            // Removing the button in finally takes it off the shared UIKit registry for later
            // tests.
            button.Remove();
        }
    }

    /// <summary>
    /// The source has two slots, each showing one card, and one entry on every tab. Pick records
    /// its arguments, and Closed sets a flag for the test to read.
    /// </summary>
    private sealed class TwoSlots : PickerSource
    {
        public readonly List<(int Slot, int Tab, int Entry)> Picks = new();
        public bool WasClosed;
        public override int SlotCount => 2;
        public override PickerCard SlotCard(int slot, bool chosen) => new() { Title = "Slot " + (slot + 1) };
        public override IReadOnlyList<PickerCard> Entries(int tab) => [new PickerCard { Title = "Entry" }];
        public override string Pick(int slot, int tab, int entry)
        {
            Picks.Add((slot, tab, entry));
            return null;
        }
        public override void Closed() => WasClosed = true;
    }

    /// <summary>A card of the lobby: its collider, name, picture and info pop-up.</summary>
    private static GameObject Card(string name)
    {
        var card = new GameObject(name);
        var item = card.AddComponent<CM_LobbyScrollItem>();
        item.m_collider = card.AddComponent<BoxCollider2D>();
        item.m_collider.size = new Vector2(300f, 80f);
        item.m_nameText = Label(card.transform, "name");
        card.AddComponent<SpriteRenderer>();
        card.SetActive(false);
        return card;
    }

    [Fact]
    public void ThePickerOpensForASourceWithTwoSlotsAndAPickReachesTheSource()
    {
        var bar = LobbyBar();
        var window = new GameObject("popup window").AddComponent<CM_ScrollWindow>();
        window.transform.SetParent(bar.transform, false);
        window.m_background = window.gameObject.AddComponent<SpriteRenderer>();
        var content = new GameObject("content");
        content.transform.SetParent(window.transform, false);
        window.m_contentContainer = content;
        bar.m_popupScrollWindow = window;
        // The bar's card prefab and info box prefab are left inactive, like the other prefabs
        // here.
        bar.m_scrollWindowCardPrefab = Card("card prefab");
        var details = new GameObject("details prefab");
        var box = details.AddComponent<CM_ScrollWindowInfoBox>();
        box.m_collider = details.AddComponent<BoxCollider2D>();
        box.m_infoMainIcon = details.AddComponent<SpriteRenderer>();
        box.m_infoMainTitleText = Label(details.transform, "title");
        box.m_infoDescriptionText = Label(details.transform, "description");
        details.SetActive(false);
        bar.m_popupInfoBoxWeaponPrefab = details;

        var source = new TwoSlots();
        // The first toggle shows the picker for this source; the second toggle closes it and calls
        // the source's Closed.
        UIKit.TogglePicker(bar, source);
        Assert.True(UIKit.IsShowing(source));
        Assert.NotNull(Find(window.transform, "ForgeUI.Slot1"));
        Assert.NotNull(Find(window.transform, "ForgeUI.Slot2"));

        // Entry0 is the first entry card, and pressing it reports entry 0 to the source's Pick.
        var entry = Find(window.transform, "ForgeUI.Entry0");
        Assert.NotNull(entry);
        entry.GetComponent<CM_LobbyScrollItem>().OnBtnPress();
        Assert.Contains(source.Picks, pick => pick.Entry == 0);

        UIKit.TogglePicker(bar, source);
        Assert.False(UIKit.IsShowing(source));
        Assert.True(source.WasClosed);
    }

    [Fact]
    public void AConfirmationsYesReachesTheAsker()
    {
        // The main menu's bar, shown, with its quit pop-up and its item prefab.
        var bar = new GameObject("menu bar").AddComponent<CM_MenuBar>();
        bar.m_root = bar.transform;
        var prefab = new GameObject("menu bar item");
        var item = prefab.AddComponent<CM_MenuBarItem>();
        item.m_collider = prefab.AddComponent<BoxCollider2D>();
        item.m_text = Label(prefab.transform, "text");
        bar.m_menuBarItemPrefab = prefab;
        var popup = new GameObject("quit popup").AddComponent<CM_ScrollWindow>();
        popup.transform.SetParent(bar.transform, false);
        popup.m_background = popup.gameObject.AddComponent<SpriteRenderer>();
        var header = new GameObject("header").AddComponent<CM_ScrollWindowHeader>();
        header.transform.SetParent(popup.transform, false);
        var quitTitle = Label(header.transform, "header text");
        popup.m_headers = new[] { header };
        popup.m_pageBase = new GameObject("page").AddComponent<CM_PageBase>();
        // The quit pop-up is the one ForgeUI copies for the confirmation window.
        bar.m_popupQuit = popup;

        ConfirmAnswer? answer = null;
        UIKit.Mod("Test.Confirm").Confirm(UIText.Plain("Reset?"), UIText.Plain("All of it."), a => answer = a,
            UIText.Plain("Do it"), UIText.Plain("Keep"));
        // The menu bar is looked for at most twice a second; out of a level the window follows the bar shown.
        PluginStart.Frames(40);
        // The 40 frames, at 1/60 s each, cover about 0.67 s, more than one half-second search, and
        // Follow then positions the window on the bar.
        ConfirmWindow.Follow();
        // The window is a copy of the quit pop-up, titled on its own header.
        Assert.Equal("Reset?", Find(Find(bar.transform, "ForgeUI.MenuBarWindow").transform, "header text").GetComponent<TextMeshPro>().text);
        // The quit pop-up's own header text stays empty: the title is written only on the copy.
        Assert.Equal("", quitTitle.text);

        GameObject yes = null;
        // All menu bar items are searched, inactive ones included, for a ForgeUI.PageButton whose
        // text is the confirm label "Do it".
        foreach (var button in bar.GetComponentsInChildren<CM_MenuBarItem>(true))
            if (button.gameObject.name == "ForgeUI.PageButton" && button.GetComponentInChildren<TextMeshPro>(true).text == "Do it")
                yes = button.gameObject;
        Assert.NotNull(yes);
        yes.GetComponent<CM_MenuBarItem>().OnBtnPress();
        Assert.Equal(ConfirmAnswer.Confirm, answer);
        bar.gameObject.SetActive(false);
    }

    [Fact]
    public void AScreenMessageReadsBackItsText()
    {
        // An existing GuiManager and its layers are reused, and a part is created only where it is
        // null, so the test works whatever earlier tests have set.
        var gui = GuiManager.Current ?? (GuiManager.Current = new GameObject("gui").AddComponent<GuiManager>());
        if (gui.m_playerLayer == null)
        {
            gui.m_playerLayer = new GameObject("player layer").AddComponent<PlayerGuiLayer>();
            gui.m_playerLayer.transform.SetParent(gui.transform, false);
        }
        if (gui.m_playerLayer.m_wardenIntel == null)
        {
            var intel = new GameObject("warden intel").AddComponent<PUI_WardenIntel>();
            intel.transform.SetParent(gui.m_playerLayer.transform, false);
            intel.m_intelText = Label(intel.transform, "intel text");
            gui.m_playerLayer.m_wardenIntel = intel;
        }
        WorldEventManager.Current ??= new WorldEventManager();

        // ReadText returns the text the message was shown with.
        Assert.Equal("hi", ScreenMessage.Show("hi").ReadText());
    }
}
