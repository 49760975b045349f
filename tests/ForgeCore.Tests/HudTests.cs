/*
 * Tests ForgeUI's in-level HUD: labels and vitals, hiding game HUD parts, the pointer, enemy bars
 * and hit numbers, screen effects, readings, nav markers, gear icons, the crosshair, prompts,
 * power-on and waypoints. The HUD and players are built once into static fields. Each constructor
 * hooks them back into GuiManager, PlayerManager and PlayerBackpackManager, because other tests
 * can clear those statics (GameApiTests.Dispose clears the local agent). Each test adds pieces
 * under the Mod name and runs the plug-in's frames. It then reads what was drawn, the game
 * objects' state or the screen material's properties, and removes its pieces, so the names can be
 * taken again.
 */
using System.Reflection;
using ForgeUI;
using Gear;
using Player;
using SNetwork;
using TMPro;
using UnityEngine;
using Xunit;

namespace ForgeCore.Tests;

// ForgeUI part 2, the in-level HUD, over the stand-ins. The plug-in is started once (PluginStart), the game is
// put in a level, and a stand-in HUD is laid out: the player layer with its weapon list (a text and a sprite to copy),
// the camera that draws the list's layer, a local player at 50 of 100 health with a backpack, and the marker layer.
// Frames run the plug-in's CoreDriver, which drives ForgeUI's frame (Hud.Update, the pointer, the screen effects ...).
public class HudTests
{
    /// <summary>
    /// Every HUD object is put on this layer, and the HUD camera's culling mask selects only it.
    /// </summary>
    private const int HudLayer = 5;
    /// <summary>
    /// The mod name every piece is added under. Names are unique per mod, so each test removes what
    /// it added.
    /// </summary>
    private const string Mod = "Test.Hud";

    /// <summary>
    /// Guards the check-and-build of the shared level, so it is built once even if two constructors
    /// run together.
    /// </summary>
    private static readonly object LevelGate = new();
    private static PUI_Inventory _list;
    private static LocalPlayerAgent _local;
    private static PlayerBackpack _backpack;

    public HudTests()
    {
        PluginStart.Ensure();
        lock (LevelGate)
        {
            if (GameStateManager.CurrentStateName != eGameStateName.InLevel) PluginStart.State(eGameStateName.InLevel);
            // The level is rebuilt when it was never made or when its weapon list has been
            // destroyed.
            if (_list == null || _list.WasCollected) Level();
            // The player layer is found again through the list's parent.
            GuiManager.PlayerLayer = _list.transform.parent.GetComponent<PlayerGuiLayer>();
            PlayerManager.LocalPlayerAgent = _local;
            PlayerBackpackManager.LocalBackpack = _backpack;
        }
    }

    /// <summary>The stand-in level's HUD and players.</summary>
    private static void Level()
    {
        // Builds the GUI root with a player layer holding the weapon list, a text and a sprite,
        // the camera for the HUD layer, the marker and interaction layers, and the local player
        // with its backpack.
        var gui = new GameObject("hud test gui").AddComponent<GuiManager>();
        GuiManager.Current = gui;
        gui.m_root = gui.transform;

        var layer = new GameObject("hud test player layer") { layer = HudLayer }.AddComponent<PlayerGuiLayer>();
        layer.transform.SetParent(gui.transform, false);
        _list = new GameObject("hud test weapon list") { layer = HudLayer }.AddComponent<PUI_Inventory>();
        _list.transform.SetParent(layer.transform, false);
        layer.Inventory = _list;
        var text = new GameObject("hud test list text") { layer = HudLayer }.AddComponent<TextMeshPro>();
        text.transform.SetParent(_list.transform, false);
        text.fontSize = 20f;
        var sprite = new GameObject("hud test list sprite") { layer = HudLayer }.AddComponent<SpriteRenderer>();
        sprite.transform.SetParent(_list.transform, false);
        // A named shader is made when Shader.Find finds none, so the material always has a shader.
        sprite.sharedMaterial = new Material(Shader.Find("Sprites/Default") ?? new Shader { name = "Sprites/Default" });

        // The camera that draws the list's layer: orthographic, looking along +z at the list's plane, so the strip
        // is 1080 units high about the list's origin.
        var eye = new GameObject("hud test camera") { layer = HudLayer };
        eye.transform.SetParent(gui.transform, false);
        eye.transform.position = new Vector3(0f, 0f, -10f);
        var camera = eye.AddComponent<Camera>();
        camera.orthographic = true;
        camera.orthographicSize = 540f;
        // Only the HUD layer is drawn by this camera.
        camera.cullingMask = 1 << HudLayer;

        GuiManager.NavMarkerLayer = new GameObject("hud test marker layer").AddComponent<NavMarkerLayer>();
        GuiManager.InteractionLayer = new GameObject("hud test interaction layer").AddComponent<InteractionGuiLayer>();

        // The local player: 50 of 100 health, with a camera of its own and a backpack holding a pistol.
        _local = new GameObject("hud test local player").AddComponent<LocalPlayerAgent>();
        _local.IsLocallyOwned = true;
        // The local player belongs to the host, the same player that the ammo gift below targets.
        _local.Owner = PluginStart.Host;
        _local.PlayerName = "Tester";
        var damage = _local.gameObject.AddComponent<Dam_PlayerDamageLocal>();
        damage.HealthMax = 100f;
        damage.Health = 50f;
        damage.Owner = _local;
        _local.Damage = damage;
        var view = new GameObject("hud test player eye");
        _local.FPSCamera = view.AddComponent<FPSCamera>();
        _local.FPSCamera.m_camera = view.AddComponent<Camera>();
        _local.Inventory = _local.gameObject.AddComponent<PlayerInventoryBase>();
        _local.Inventory.WieldedSlot = InventorySlot.GearStandard;

        var pistol = new GameObject("hud test pistol").AddComponent<BulletWeapon>();
        pistol.PublicName = "Test Pistol";
        pistol.ClipSize = 12;
        // A clip of 7 out of 12 is what the inventory reading must report as the row's clip.
        pistol.SetCurrentClip(7);
        _backpack = new PlayerBackpack { Owner = PluginStart.Host, AmmoStorage = new PlayerAmmoStorage() };
        _backpack.AmmoStorage.StandardAmmo.AmmoMaxCap = 120f;
        _backpack.AmmoStorage.StandardAmmo.AmmoInPack = 60f;
        // The standard slot holds the pistol, loaded and named "Test Pistol". This is the first
        // row of the inventory reading and the name a slot row shows.
        _backpack.Slots[(int)InventorySlot.GearStandard] = new BackpackItem
        {
            Name = "Test Pistol", IsLoaded = true, Instance = pistol,
            GearIDRange = new GearIDRange("{\"pistol\":1}") { PublicGearName = "Test Pistol" },
        };
    }

    /// <summary>The texts an element draws, on show.</summary>
    private static List<string> Drawn(HudElement element) =>
        element.Root == null ? new List<string>()
            : element.Root.GetComponentsInChildren<TextMeshPro>(false).Select(t => t.text).ToList();

    [Fact]
    public void ALabelIsLaidOutInItsSlotAndFollowsItsCallbackAndTheVitalsShowTheLocalPlayersHealth()
    {
        // The label's callback reads this local variable, so changing it changes the label on the
        // next frame.
        var line = "Hello HUD";
        var label = UIKit.Mod(Mod).AddLabel("Label", new HudSlot(HudRegion.TopLeft, 0, 300f, 60f), () => line);
        var vitals = UIKit.Mod(Mod).AddVitals("Vitals", new HudSlot(HudRegion.World), new HudLook());
        PluginStart.Frames(30); // long enough for the strip's measurement to settle

        var element = label.HudElement;
        Assert.Equal(LayoutState.Placed, element.State);
        // The top-left region: the label's box stands inside the screen's top-left quarter.
        Assert.True(element.Box.Left < 0f && element.Box.Top > 0f);
        // The label must draw its text in ForgeUI's Tech.Latin font. The vitals must show the
        // local player's 50 health.
        Assert.Contains("Hello HUD", Drawn(element));
        Assert.Equal("ForgeUI.Tech.Latin", element.Root.GetComponentsInChildren<TextMeshPro>(false).First(t => t.text == "Hello HUD").font.name);
        Assert.Contains("50", Drawn(vitals.HudElement));
        line = "Bye HUD";
        PluginStart.Frames(1);
        Assert.Contains("Bye HUD", Drawn(element));

        label.Remove();
        vitals.Remove();
    }

    [Fact]
    public void AGameHudHideHidesTheWeaponListAfterAFrameAndRemovePutsItBack()
    {
        var text = _list.transform.Find("hud test list text").gameObject;
        Assert.True(text.activeSelf);
        // Hiding the weapon list takes a frame after it is made active to turn off the list's
        // objects. Removing the hide also turns them back on after a frame.
        var hide = UIKit.Mod(Mod).HideGameHud("HideList", GameHudPart.WeaponList);
        Assert.NotNull(hide);
        hide.Active = true;
        PluginStart.Frames(1);
        Assert.False(text.activeSelf);

        hide.Remove();
        PluginStart.Frames(1);
        Assert.True(text.activeSelf);
    }

    [Fact]
    public void HoldingThePointerShowsItAndTakesAnInputLeaseWhichReleasingGivesBack()
    {
        // The pointer keeps its input lease in a private static field, which is read by reflection
        // to see it taken and given back.
        var lease = typeof(HudPointer).GetField("_lease", BindingFlags.NonPublic | BindingFlags.Static)!;
        var hold = HudPointer.Hold(Mod);
        PluginStart.Frames(2);
        Assert.True(HudPointer.Shown);
        var taken = (InputLease)lease.GetValue(null);
        Assert.NotNull(taken);
        Assert.True(taken.IsHeld);

        hold.Dispose();
        // Two frames after the hold is disposed, the pointer is hidden, the field is empty and the
        // lease it held is released.
        PluginStart.Frames(2);
        Assert.False(HudPointer.Shown);
        Assert.Null(lease.GetValue(null));
        Assert.False(taken.IsHeld);
    }

    [Fact]
    public void APredictedHitShowsOnTheEnemysBarAndAsANumberAndARefusedKillIsUndone()
    {
        var bars = UIKit.Mod(Mod).AddEnemyHealthBars("Bars", new EnemyHealthBarStyle());
        Assert.NotNull(bars);
        bars.Active = true;
        var feedback = UIKit.Mod(Mod).AddHitFeedback("Hits", new HitFeedbackStyle());
        Assert.NotNull(feedback);
        feedback.Active = true;

        var enemy = new GameObject("hud test enemy").AddComponent<global::Enemies.EnemyAgent>();
        var damage = enemy.gameObject.AddComponent<Dam_EnemyDamageBase>();
        damage.Owner = enemy;
        damage.HealthMax = 100f;
        damage.Health = 60f;
        enemy.Damage = damage;
        var at = new Vector3(0f, 1f, 5f);

        // The local player's own hit of 40, taking it from 100 to 60.
        Combat.SettleHere(new OwnHit(damage, 40f, 60f, 100f, false, 0u), 7L, at);
        var bar = Array.Find(EnemyHealthBars.Book.Bars, b => b.Used);
        Assert.True(bar.Used);
        Assert.Equal(0.6f, bar.Fraction, 3);
        Assert.True(HitFeedbacks.Book.Numbers.Live(Frame.GameTime) > 0);

        // A predicted kill empties the bar; the kill that did not stand puts it back at the enemy's health.
        Combat.SettleHere(new OwnHit(damage, 60f, 0f, 100f, false, 0u), 7L, at);
        Assert.Equal(0f, Array.Find(EnemyHealthBars.Book.Bars, b => b.Used).Fraction, 3);
        damage.DeathIndicatorShown = true;
        // A KillDelta of -1 marks the kill as not standing. It puts the bar back at 60 of 100 and
        // clears the death indicator the game was showing.
        Combat.SettleHere(new OwnHit(damage, 0f, 60f, 100f, false, 0u, KillDelta: -1), 7L, at);
        Assert.False(damage.DeathIndicatorShown);
        Assert.Equal(0.6f, Array.Find(EnemyHealthBars.Book.Bars, b => b.Used).Fraction, 3);

        bars.Remove();
        feedback.Remove();
    }

    private static Material ScreenMaterial() =>
        (Material)typeof(ScreenStack).GetField("_material", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null);

    [Fact]
    public void AFlashAndTheVisorAreDrawnAfterATickAndAHitEdgeBandLastsHitFlashSeconds()
    {
        var kit = UIKit.Mod(Mod);
        // A 10-second flash is still active after two frames, and its colour on the material has
        // alpha above 0. The visor's heat colour is set on the material as given.
        var flash = kit.AddScreenEffect(ScreenChannel.Flash, new ScreenEffectSpec { Seconds = 10f });
        Assert.True(flash.Active);
        var heat = new Color(1f, 0.5f, 0f, 0.5f);
        kit.Visor(heat, default, 0f, default, 0f);
        PluginStart.Frames(2);
        Assert.True(flash.Active);
        Assert.NotNull(ScreenMaterial());
        Assert.True(ScreenMaterial().GetColor(Shader.PropertyToID("_Flash")).a > 0f);
        Assert.Equal(heat, ScreenMaterial().GetColor(Shader.PropertyToID("_Heat")));

        // Withdrawing deactivates the flash at once, while the heat colour is cleared from the
        // material only on the next frame.
        flash.Withdraw();
        kit.HideVisor();
        Assert.False(flash.Active);
        PluginStart.Frames(1);
        Assert.Equal(default, ScreenMaterial().GetColor(Shader.PropertyToID("_Heat")));

        var edge = kit.AddHitEdge("Edge");
        edge.Flash(90f, 1f);
        // The edge's lifetime in frames, counting HitFlashSeconds at 60 frames a second. Three
        // quarters of the way through, its band still has weight; a frame past the end, the
        // effects object is gone.
        var frames = (int)(ForgeUI.Plugin.HitFlashSeconds * 60f);
        PluginStart.Frames(frames * 3 / 4);
        Assert.True(ScreenMaterial().GetVector(Shader.PropertyToID("_Band0")).w > 0f);
        Assert.NotNull(GameObject.Find("ForgeUI.ScreenEffects"));
        PluginStart.Frames(frames / 4 + 1);
        Assert.Null(GameObject.Find("ForgeUI.ScreenEffects")); // nothing left to draw, the piece is parked
    }

    [Fact]
    public void TheReadingsGiveHealthAnAmmoGiftAndTheSlots()
    {
        PluginStart.Frames(1);
        // Health reads as a fraction: 50 of 100 is 0.5.
        Assert.Equal(0.5f, UIKit.Vitals.Health, 3);

        var resupplies = UIKit.Resupplies;
        var before = resupplies.Count;
        var gift = new pAmmoGive { ammoStandardRel = 0.4f };
        gift.targetPlayer.SetPlayer(PluginStart.Host);
        // An ammo gift to the host adds one resupply entry of kind Ammo with the gift's relative
        // amount of 0.4.
        PlayerBackpackManager.ReceiveAmmoGive(gift);
        Assert.Equal(before + 1, resupplies.Count);
        var given = resupplies.Get(resupplies.Count - 1);
        Assert.Equal(ResupplyKind.Ammo, given.Kind);
        Assert.Equal(0.4f, given.Amount, 3);

        var inventory = UIKit.Inventory;
        // The inventory reading fills over frames. Its first row is the standard slot, showing the
        // pistol, its clip of 7 and that the slot is wielded.
        PluginStart.Frames(3);
        Assert.True(inventory.Count >= 1);
        var row = inventory.Row(0);
        Assert.Equal(InventorySlot.GearStandard, row.Slot);
        Assert.Equal("Test Pistol", row.Name);
        Assert.Equal(7, row.Clip);
        Assert.True(row.Selected);
    }

    [Fact]
    public void ANavMarkerIsPlacedAndRenamedAndATeammateTagShowsOnATeammatesMarker()
    {
        var anchor = new GameObject("hud test marked");
        // A marker is placed on the anchor at once with its title, and setting Title renames the
        // game's own marker.
        var handle = UIKit.AddNavMarker(anchor, "A");
        Assert.NotNull(handle);
        Assert.True(handle.IsPlaced);
        Assert.Equal("A", handle.Native.Title);
        handle.Title = "B";
        Assert.Equal("B", handle.Native.Title);
        handle.Remove();

        // The tag callback gives every teammate "MEDIC". It shows in a text added under the
        // marker's title when the game updates the marker's extra info.
        var tags = UIKit.Mod(Mod).AddTeammateTag("Tag", _ => new TeammateTag { Text = "MEDIC" });
        Assert.NotNull(tags);
        var mate = new GameObject("hud test teammate").AddComponent<PlayerAgent>();
        mate.Owner = PluginStart.Peer;
        var placer = new GameObject("hud test teammate marker").AddComponent<PlaceNavMarkerOnGO>();
        placer.m_player = mate;
        placer.m_marker = GuiManager.NavMarkerLayer.PlaceCustomMarker(0, mate.gameObject, "player 2");
        placer.UpdateExtraInfo();

        var line = placer.m_marker.m_title.transform.Find("ForgeUI.TeammateOverhead")?.GetComponent<TextMeshPro>();
        Assert.NotNull(line);
        Assert.Contains("MEDIC", line.text);
        tags.Remove();
    }

    [Fact]
    public void GearIconsDrawASuppliedModelAndGearNamesRenameASlotItem()
    {
        const uint category = 4242;
        var model = new GameObject("hud test icon model");
        // The supplier for category 4242 returns the model with no failure. A render job for gear
        // of that category then starts loading and, after two frames, holds that model.
        GearIcons.Supply(category, (GearIDRange gear, out string failure) =>
        {
            failure = null;
            return model;
        });
        var range = new GearIDRange("{\"icon\":1}") { PublicGearName = "Icon Gun" };
        range.Comps[eGearComponent.Category] = category;
        var job = new GearIconRendering.IconRenderJob { gearToRender = range };
        new GameObject("hud test icon renderer").AddComponent<GearIconRendering>().LoadGearForIconJob(job);
        Assert.True(job.asyncLoadingStarted);
        PluginStart.Frames(2);
        Assert.True(job.asyncLoadingDone);
        Assert.Same(model, job.loadedGearGO);

        // The name register turns "Old Gun" into "New Gun". Once the list patches are ensured, the
        // game's update of the list rewrites the row's detailed name.
        GearNames.Register("Old Gun", () => "New Gun");
        PatchGroups.Ensure(PatchGroup.ListCalls);
        var row = new GameObject("hud test weapon row").AddComponent<PUI_InventoryItem>();
        row.m_selected_detailedName = new GameObject("hud test row name").AddComponent<TextMeshPro>();
        row.m_selected_detailedName.text = "Old Gun";
        _list.m_inventorySlots[InventorySlot.GearSpecial] = row;
        _list.UpdateInfoForItem(null);
        Assert.Equal("New Gun", row.m_selected_detailedName.text);
        // The row is taken out of the shared list so later tests don't find it.
        _list.m_inventorySlots.Remove(InventorySlot.GearSpecial);
    }

    [Fact]
    public void ACrosshairAttachmentIsBuiltBesideTheGamesReticleAndTightensOverTheFrames()
    {
        var layer = new GameObject("hud test crosshair layer").AddComponent<CrosshairGuiLayer>();
        new GameObject("hud test reticle").AddComponent<UnityEngine.UI.Image>().transform.SetParent(layer.transform, false);
        GuiManager.CrosshairLayer = layer;
        var attachment = UIKit.Mod(Mod).AddCrosshairAttachment("Reticle");
        attachment.Visible = true;
        PluginStart.Frames(1);
        // The ring, a copy of the reticle's image, shows beside it.
        var ring = layer.GetComponentsInChildren<UnityEngine.UI.Image>(false).Single(image => image.name == "Ring");
        var open = ring.rectTransform.sizeDelta.x;

        // Full tightening for 60 frames brings the ring's width to half the open size.
        attachment.Tighten = 1f;
        PluginStart.Frames(60);
        Assert.Equal(open / 2f, ring.rectTransform.sizeDelta.x, 1);
        attachment.Remove();
        GuiManager.CrosshairLayer = null;
    }

    [Fact]
    public void AnInteractPromptShowsTheGamesPromptAndTimerUntilItIsHidden()
    {
        var prompt = UIKit.Mod(Mod).AddInteractPrompt("Prompt");
        var layer = GuiManager.InteractionLayer;
        // Showing the prompt with a progress makes the game's interaction layer show both prompt
        // and timer; Hide turns both off.
        prompt.Show("Open", "E");
        prompt.Progress(0.5f);
        Assert.True(layer.InteractPromptVisible && layer.TimerVisible);
        prompt.Hide();
        Assert.False(layer.InteractPromptVisible || layer.TimerVisible);
    }

    [Fact]
    public void APowerOnHoldsTheScreenWhileItPlaysAndLetsItGoOnceAssembled()
    {
        var power = UIKit.Mod(Mod).AddPowerOn("PowerOn", new PowerOnSpec
        {
            Timeline = new PowerOnTimeline(new[] { 0.1f }),
            Panels = new[] { new[] { 0f, 0f, 1f, 0f, 1f, 1f, 0f, 1f } },
            Shader = new Shader { name = "hud test power-on" },
        });
        // The power-on runs for 0.1 s. At 0.05 it is not done and holds the screen arbiter; at 1
        // it is done and lets go.
        Assert.False(power.PowerOn(0.05f));
        Assert.Equal(power.Id, ScreenLayer.Arbiter.Holder);
        Assert.True(power.PowerOn(1f));
        Assert.Null(ScreenLayer.Arbiter.Holder);
    }

    [Fact]
    public void AWaypointStandsOnTheCompassWhereTheObjectItFollowsIs()
    {
        var followed = new GameObject("hud test waypoint").transform;
        followed.position = new Vector3(3f, 0f, 4f);
        // A waypoint that follows a transform appears on the compass at that transform's position.
        // It moves with it from one frame to the next.
        Assert.True(UIKit.Mod(Mod).AddWaypoint("Point", new Waypoint(default, UIText.Plain("A")) { Follow = followed }));
        PluginStart.Frames(1);
        var compass = UIKit.Compass;
        Assert.Contains(Enumerable.Range(0, compass.Count), i => compass.Get(i).Position == followed.position);
        followed.position = new Vector3(-2f, 0f, 1f);
        PluginStart.Frames(1);
        Assert.Contains(Enumerable.Range(0, compass.Count), i => compass.Get(i).Position == followed.position);
        Assert.True(UIKit.Mod(Mod).RemoveWaypoint("Point"));
    }

    [Fact]
    public void APieceIsRefusedOnAnEmptyOrATakenName()
    {
        // Each kind of piece is refused on an empty name and on a second use of a name it already
        // holds. The first "Twice" must succeed, and each success is kept so it can be removed.
        var kit = UIKit.Mod(Mod);
        var slot = new HudSlot(HudRegion.TopLeft);
        var made = new List<object>();
        Func<string, object>[] adds =
        {
            name => kit.AddLabel(name, slot, () => ""),
            name => kit.AddEnemyHealthBars(name, new EnemyHealthBarStyle()),
            name => kit.AddHitFeedback(name, new HitFeedbackStyle()),
            name => kit.AddCrosshairAttachment(name),
            name => kit.AddHitEdge(name),
            name => kit.AddWaypoint(name, new Waypoint()) ? name : null,
        };
        foreach (var add in adds)
        {
            Assert.Null(add(""));
            made.Add(add("Twice"));
            Assert.NotNull(made[^1]);
            Assert.Null(add("Twice"));
        }

        ((HudLabel)made[0]).Remove();
        ((EnemyHealthBar)made[1]).Remove();
        ((HitFeedback)made[2]).Remove();
        ((CrosshairAttachment)made[3]).Remove();
        // Waypoints are removed by name through the kit, as they are added by name and return only
        // success.
        kit.RemoveWaypoint("Twice");
    }
}
