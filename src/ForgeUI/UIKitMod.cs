using System;
using System.Collections.Generic;
using CellMenu;
using ForgeUI.Internal;
using SNetwork;
using UnityEngine;

namespace ForgeUI;

/// <summary>
/// One mod's surface of the kit (UIKit.Mod): its words, and what it puts into the game's menus, lobby and HUD,
/// each under a name of its own that the mod's id makes unique.
/// </summary>
public sealed class UIKitMod
{
    private UITexts? _texts;
    private readonly HashSet<string> _made = new(StringComparer.Ordinal);

    internal UIKitMod(string id) => Id = id;

    /// <summary>The mod's id, its BepInEx GUID.</summary>
    public string Id { get; }

    /// <summary>The mod's words: its language files in the lang folder beside its plugin file.</summary>
    public UITexts Texts => _texts ??= Language.ForPlugin(Id);

    /// <summary>The text of a key of the mod's words in the language shown, with {0}, {1} ... filled from args.</summary>
    public string Text(string key, params object[] args) => Texts.Text(key, args);

    /// <summary>
    /// The full id of one of the mod's things, a noun (a "banner", a "lobby button" ...) by the name given; null,
    /// with the reason logged, when the name cannot be used.
    /// </summary>
    internal string Full(string name, string noun)
    {
        var problem = ModIds.Problem(name, noun + " name");
        if (problem == null) return ModIds.Join(Id, name);
        Plugin.Error("ui-name-refused", $"{Id}: {problem}; nothing is added.");
        return null;
    }

    /// <summary>
    /// A button on each lobby bar that calls onClick with the bar pressed on. Null when it was refused
    /// ("ui-lobby-button-not-added").
    /// </summary>
    public LobbyButton AddLobbyButton(string name, UIText title, Action<CM_PlayerLobbyBar> onClick)
    {
        if (onClick == null) throw new ArgumentNullException(nameof(onClick));
        var id = Full(name, "lobby button");
        return id == null ? null : LobbyButtons.Add(new LobbyButton(this, id, title, onClick));
    }

    /// <summary>
    /// A row of up to max glanceable items under each player's APPAREL button, asked of items for each player. Null
    /// when it was refused ("ui-lobby-strip-not-added").
    /// </summary>
    public LobbyStrip AddLobbyStrip(string name, Func<SNet_Player, IReadOnlyList<LobbyStripItem>> items, int max = 6)
    {
        if (items == null) throw new ArgumentNullException(nameof(items));
        if (max < 1) throw new ArgumentOutOfRangeException(nameof(max));
        var id = Full(name, "lobby strip");
        if (id == null) return null;
        var strip = new LobbyStrip(id, this, items, max);
        return LobbyStrips.Add(strip) ? strip : null;
    }

    /// <summary>
    /// Rows on one of the game's settings pages, under the mod's name; onReset runs when the player resets the
    /// page. False when they were refused. Add them in the plugin's Load, before the game builds its pages.
    /// </summary>
    public bool AddSettings(string name, SettingsBlock block, IReadOnlyList<SettingsRow> rows, Action onReset = null)
    {
        var id = Full(name, "settings rows");
        return id != null && SettingsPages.AddRows(this, id, block, rows, onReset);
    }

    /// <summary>A button on the main menu's bar that opens a screen of the mod's, built by build each time it opens.</summary>
    public MenuBarButton AddMenuButton(string name, UIText title, Action<MenuScreen> build)
    {
        if (build == null) throw new ArgumentNullException(nameof(build));
        var id = Full(name, "menu button");
        return id == null ? null : MenuBar.Add(new MenuBarButton(this, id, title, build));
    }

    /// <summary>
    /// An action bound to a key the player can change on the key-mapping page: nameKey names it in the mod's
    /// words (nameKey + ".tip" is its tooltip), groupKey the group it is listed under. Register it in the plugin's
    /// Load.
    /// </summary>
    public KeyAction AddKey(string name, string nameKey, KeyChord key, KeyMode mode = KeyMode.Press,
        KeyModes allowed = KeyModes.All, string groupKey = "")
    {
        var id = Full(name, "key action");
        return id == null ? null : KeyBinds.Add(this, id, nameKey ?? name, key, mode, allowed, groupKey ?? "");
    }

    /// <summary>
    /// Asks the player a yes-or-no question; answered hears the answer. Questions wait their turn; yes and no
    /// replace the answers' words.
    /// </summary>
    public void Confirm(UIText title, UIText body, Action<ConfirmAnswer> answered, UIText yes = null, UIText no = null)
    {
        if (answered == null) throw new ArgumentNullException(nameof(answered));
        ConfirmDialogs.Ask(new ConfirmQuestion(this, title, body, answered, yes, no));
    }

    /// <summary>A pack of the mod's icons, under a pack name it claims for itself (refused claims are logged by the book).</summary>
    public IconPack Icons(string pack)
    {
        UIKitIcons.Book.ClaimPack(pack, Id);
        return new IconPack(this, pack);
    }

    /// <summary>A centre-screen banner of the mod's; a higher priority shows over a lower one.</summary>
    public HudBanner Banner(string name, int priority = 0) => BannerView.Register(this, name, priority);

    /// <summary>
    /// The full id of one of the mod's things that no registry keeps (a hit edge, an interact prompt, a power-on
    /// screen), taken once; null, with the reason logged, when the name cannot be used or is taken.
    /// </summary>
    private string Once(string name, string noun)
    {
        var id = Full(name, noun);
        if (id == null || _made.Add(id)) return id;
        Plugin.Error("ui-name-refused", $"{Id}: the {noun} name '{name}' is already taken; nothing is added.");
        return null;
    }

    /// <summary>A HUD widget of the mod's, made by make once the name is taken, laid out in its slot. Null when it was refused.</summary>
    private T Widget<T>(string name, HudSlot slot, Func<T> make) where T : HudWidget
    {
        var id = Full(name, "HUD widget");
        return id == null ? null : Hud.Add(id, make(), slot);
    }

    /// <summary>A label in its slot, a line for each callback, read every tick. Null when it was refused.</summary>
    public HudLabel AddLabel(string name, HudSlot slot, params Func<string>[] lines) =>
        Widget(name, slot, () => new HudLabel(lines));

    /// <summary>The local player's status bar in its slot, drawn in look. Null when it was refused.</summary>
    public HudVitals AddVitals(string name, HudSlot slot, HudLook look) => Widget(name, slot, () => new HudVitals(look));

    /// <summary>The weapon cards or rows in their slot. Null when it was refused.</summary>
    public HudLoadout AddLoadout(string name, HudSlot slot) => Widget(name, slot, () => new HudLoadout());

    /// <summary>The objectives in their slot. Null when it was refused.</summary>
    public HudObjectives AddObjectives(string name, HudSlot slot) => Widget(name, slot, () => new HudObjectives());

    /// <summary>The resupplies received, in their slot, drawn in look. Null when it was refused.</summary>
    public HudResupply AddResupply(string name, HudSlot slot, HudLook look) => Widget(name, slot, () => new HudResupply(look));

    /// <summary>The subtitles in their slot. Null when it was refused.</summary>
    public HudSubtitles AddSubtitles(string name, HudSlot slot) => Widget(name, slot, () => new HudSubtitles());

    /// <summary>The teammates' rows in their slot. Null when it was refused.</summary>
    public HudTeammates AddTeammates(string name, HudSlot slot) => Widget(name, slot, () => new HudTeammates());

    /// <summary>A playback timeline in its slot. Null when it was refused.</summary>
    public HudTimeline AddTimeline(string name, HudSlot slot) => Widget(name, slot, () => new HudTimeline());

    /// <summary>The interaction prompts in their slot. Null when it was refused.</summary>
    public HudInteraction AddInteraction(string name, HudSlot slot) => Widget(name, slot, () => new HudInteraction());

    /// <summary>A boot-text block in its slot, with those beats and that look. Null when it was refused.</summary>
    public HudBootMessage AddBootMessage(string name, HudSlot slot, BootMessageBeats beats, BootMessageLook look) =>
        Widget(name, slot, () => new HudBootMessage(beats, look));

    /// <summary>A readout placed on the screen at placement. Null when it was refused.</summary>
    public HudPlaced AddPlaced(string name, HudPlacement placement) =>
        Widget(name, new HudSlot(HudRegion.World), () => new HudPlaced(placement));

    /// <summary>Health bars over the enemies the player hits, drawn in style while active. Null when it was refused.</summary>
    public EnemyHealthBar AddEnemyHealthBars(string name, EnemyHealthBarStyle style)
    {
        var id = Full(name, "enemy health bars");
        return id == null ? null : EnemyHealthBars.Add(new EnemyHealthBar(id, style));
    }

    /// <summary>Damage numbers, hit marker and kill marks in style while active. Null when it was refused.</summary>
    public HitFeedback AddHitFeedback(string name, HitFeedbackStyle style)
    {
        var id = Full(name, "hit feedback");
        return id == null ? null : HitFeedbacks.Add(new HitFeedback(id, style));
    }

    /// <summary>A hit flash along the screen edge a shot came from. Null when it was refused.</summary>
    public HitEdge AddHitEdge(string name)
    {
        var id = Once(name, "hit edge");
        return id == null ? null : new HitEdge(id);
    }

    /// <summary>A reticle of the mod's round the game's crosshair. Null when it was refused.</summary>
    public CrosshairAttachment AddCrosshairAttachment(string name)
    {
        var id = Full(name, "crosshair attachment");
        if (id == null) return null;
        var attachment = new CrosshairAttachment(id);
        return CrosshairAttachments.Add(attachment) ? attachment : null;
    }

    /// <summary>A hold on the game's own interaction prompt and its timer. Null when it was refused.</summary>
    public InteractPrompt AddInteractPrompt(string name)
    {
        var id = Once(name, "interact prompt");
        return id == null ? null : new InteractPrompt(id);
    }

    /// <summary>A screen that powers a piece of UI on and down, made from spec. Null when it was refused.</summary>
    public ScreenPowerOn AddPowerOn(string name, PowerOnSpec spec)
    {
        var id = Once(name, "power-on screen");
        return id == null ? null : new ScreenPowerOn(id, spec);
    }

    /// <summary>
    /// A screen effect on its channel, as spec asks; untilLevelEnds drops it when the level ends. An inactive
    /// effect when it was refused ("ui-screen-effect-refused").
    /// </summary>
    public ScreenEffect AddScreenEffect(ScreenChannel channel, ScreenEffectSpec spec, bool untilLevelEnds = false) =>
        untilLevelEnds ? ScreenStack.PushOwned(Id, channel, spec) : ScreenStack.Push(Id, channel, spec);

    /// <summary>Shows the visor's heat, interference (shifted by shift) and sweep (at sweepAt) until HideVisor.</summary>
    public void Visor(Color heat, Color interference, float shift, Color sweep, float sweepAt) =>
        ScreenStack.Visor(heat, interference, shift, sweep, sweepAt);

    /// <summary>Takes the visor down.</summary>
    public void HideVisor() => ScreenStack.HideVisor();

    /// <summary>A waypoint on the compass under the name. False when it was refused.</summary>
    public bool AddWaypoint(string name, Waypoint waypoint)
    {
        var id = Full(name, "waypoint");
        if (id == null) return false;
        if (HudWaypoints.Add(id, waypoint)) return true;
        Plugin.Error("ui-waypoint-not-added", "Waypoint not added: another one has the id '" + id + "'.");
        return false;
    }

    /// <summary>Takes the waypoint under the name off the compass; false when there is none.</summary>
    public bool RemoveWaypoint(string name) => HudWaypoints.Remove(ModIds.Join(Id, name));

    /// <summary>
    /// A claim that hides these parts of the game's own HUD while it is active; it starts off, and can be turned
    /// on only in a level. Null when it was refused ("ui-game-hud-claim-not-added").
    /// </summary>
    public GameHudHide HideGameHud(string name, GameHudPart hides)
    {
        var id = Full(name, "game HUD claim");
        if (id == null) return null;
        var hide = new GameHudHide(id, GameHud.Claims.Add(id, hides));
        var clash = GameHud.Register(id, hide);
        if (clash == null) return hide;
        GameHud.Claims.Remove(hide.Claim);
        Plugin.Error("ui-game-hud-claim-not-added", "Game HUD claim not added: " + clash + ".");
        return null;
    }

    /// <summary>
    /// A claim that moves the game's own chat log, lines lines high, into a space of the mod's in slot, width
    /// wide, while it is active; it starts off, and can be turned on only in a level. Null when it was refused
    /// ("ui-chat-move-not-added").
    /// </summary>
    public GameChatMove MoveChat(string name, HudSlot slot, float width, int lines)
    {
        var id = Full(name, "chat move");
        if (id == null) return null;
        var space = Hud.Add(id, new ChatSpace(), slot);
        if (space == null) return null;
        var move = new GameChatMove(id, GameHud.Claims.Add(id), space, width, lines);
        var clash = GameHud.Register(id, move);
        if (clash == null) return move;
        GameHud.Claims.Remove(move.Claim);
        space.Remove();
        Plugin.Error("ui-chat-move-not-added", "Chat move not added: " + clash + ".");
        return null;
    }

    /// <summary>A tag on teammates' markers, read for each teammate. Null when it was refused.</summary>
    public TeammateTagSource AddTeammateTag(string name, Func<SNet_Player, TeammateTag> read,
        TeammateTagPlace place = TeammateTagPlace.Overhead)
    {
        if (read == null) throw new ArgumentNullException(nameof(read));
        var id = Full(name, "teammate tag");
        return id == null ? null : TeammateTags.Add(new TeammateTagSource(id, read, place));
    }
}
