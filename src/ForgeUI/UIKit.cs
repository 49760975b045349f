using System;
using System.Collections.Generic;
using System.IO;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using ForgeCore;
using Agents;
using Player;
using GTFO.API;
using UnityEngine;
using CellMenu;
using SNetwork;
using LevelGeneration;

namespace ForgeUI
{
    // The surface other mods build GTFO interfaces against: readings of the
    // game's state (vitals, objectives, inventory, compass and the like),
    // nav markers, pings and chat notices, the picker on the lobby bar,
    // icons, shaders and words files, and a surface per mod.
    public static class UIKit
    {
        /// <summary>A team slot's colour, the game's.</summary>
        public static Color PlayerColour(int slot)
        {
            return UIKitColors.Player(slot);
        }

        /// <summary>Your player's suit and health. The patches behind it are
        /// put in place the first time it is asked for.</summary>
        public static GameVitals Vitals
        {
            get
            {
                // Ensure runs on every get, before the reading is handed out, so its patches are
                // in place by the time the reading is used.
                PatchGroups.Ensure(PatchGroup.Vitals);
                return VitalsReading;
            }
        }

        /// <summary>The mission's situation and its current objective. The
        /// patches behind it are put in place the first time it is asked
        /// for.</summary>
        public static GameObjectives Objectives
        {
            get
            {
                PatchGroups.Ensure(PatchGroup.Objectives);
                return ObjectivesReading;
            }
        }

        /// <summary>The thing at the crosshair being interacted with, as the
        /// game answers it. The patches behind it are put in place the first
        /// time it is asked for.</summary>
        public static GameInteraction Interaction
        {
            get
            {
                PatchGroups.Ensure(PatchGroup.Interaction);
                return InteractionReading;
            }
        }

        /// <summary>A scan readout while it is up. Its hooks are put in place
        /// the first time it is asked for.</summary>
        public static GameScan Scan
        {
            get
            {
                // Install runs on every get, before the reading is handed out.
                GameScan.Install();
                return ScanReading;
            }
        }

        /// <summary>The mission's subtitles while the game shows one. The
        /// patches behind it are put in place the first time it is asked
        /// for.</summary>
        public static GameSubtitles Subtitles
        {
            get
            {
                PatchGroups.Ensure(PatchGroup.Subtitles);
                return SubtitlesReading;
            }
        }

        /// <summary>The player's inventory at this moment. The patches behind
        /// it are put in place the first time it is asked for.</summary>
        public static GameInventory Inventory
        {
            get
            {
                PatchGroups.Ensure(PatchGroup.Inventory);
                return InventoryReading;
            }
        }

        /// <summary>A warden's brief while the game shows one. The patches
        /// behind it are put in place the first time it is asked for.</summary>
        public static GameWardenIntel Intel
        {
            get
            {
                PatchGroups.Ensure(PatchGroup.Intel);
                return IntelReading;
            }
        }

        /// <summary>What the player has just picked up and is still on show.
        /// The patches behind it are put in place the first time it is asked
        /// for.</summary>
        public static GamePickups Pickups
        {
            get
            {
                PatchGroups.Ensure(PatchGroup.Pickups);
                return PickupsReading;
            }
        }

        /// <summary>The boosters during a mission, as the game has them. The
        /// patches behind it are put in place the first time it is asked
        /// for.</summary>
        public static GameBoosters Boosters
        {
            get
            {
                PatchGroups.Ensure(PatchGroup.Boosters);
                return BoostersReading;
            }
        }

        /// <summary>The angle between where the gameplay camera looks and
        /// the direction to `world`, on the horizontal plane. NaN when the
        /// gameplay camera cannot be found.</summary>
        public static float Bearing(Vector3 world)
        {
            Camera eye = HudScreen.WorldCamera();
            // Callers must test with float.IsNaN, since every comparison with NaN is false.
            if (eye == null) return float.NaN;
            Transform look = eye.transform;
            Vector3 f = look.forward;
            Vector3 v = world - look.position;
            // Only x and z are used, so height differences do not change the angle.
            return ForgeUI.Bearing.Relative(f.x, f.z, v.x, v.z);
        }

        /// <summary>The game's resupply pods as the HUD tracks them. Its
        /// hooks are put in place the first time it is asked for.</summary>
        public static GameResupplies Resupplies
        {
            get
            {
                GameResupplies.Install();
                return ResuppliesReading;
            }
        }

        /// <summary>
        /// Places a nav marker titled `title` on `anchor`, showing the
        /// distance to it when `showDistance` is set. Null when the nav
        /// marker layer is not there or refuses the marker
        /// ("ui-world-marker-could-not-be-placed").
        /// </summary>
        public static NavMarkerHandle AddNavMarker(GameObject anchor, string title, bool showDistance = true)
        {
            // A null anchor throws before the try, so it reaches the caller rather than being
            // reported and turned into null.
            if (anchor == null) throw new ArgumentNullException(nameof(anchor));
            try
            {
                if (!NavMarkers.Available)
                    throw new InvalidOperationException("the nav marker layer is not available");

                // The distance option is added on top of the base options only when showDistance
                // is set.
                var options = showDistance ? WorldMarkerOptions | WorldMarkerDistance : WorldMarkerOptions;
                // A null title is placed, and kept on the handle, as an empty string.
                var marker = NavMarkers.Place(options, anchor, title ?? "", 0f)
                    ?? throw new InvalidOperationException("the nav marker layer refused the marker");
                return new NavMarkerHandle(marker, title ?? "");
            }
            catch (Exception e)
            {
                Plugin.Error("ui-world-marker-could-not-be-placed", $"The world marker '{title}' could not be placed: {e}");
                return null;
            }
        }

        /// <summary>Whether a nav marker can be placed at all.</summary>
        public static bool NavMarkersAvailable => NavMarkers.Available;

        /// <summary>
        /// An enemy's nav marker on `anchor`, coloured `colour`. Null when
        /// the nav marker layer is not there or refuses the marker
        /// ("ui-enemy-marker-could-not-be-placed").
        /// </summary>
        public static NavMarkerHandle AddEnemyMarker(GameObject anchor, Color colour)
        {
            if (anchor == null) throw new ArgumentNullException(nameof(anchor));
            try
            {
                if (!NavMarkers.Available)
                    throw new InvalidOperationException("the nav marker layer is not available");

                var marker = NavMarkers.Place(EnemyMarkerOptions, anchor, "", 0f);
                if (marker == null)
                    throw new InvalidOperationException("the nav marker layer refused the marker");
                // The colour is set only after the marker was placed, and only on a marker that is
                // not null.
                marker.SetColor(colour);
                return new NavMarkerHandle(marker, "");
            }
            catch (Exception e)
            {
                Plugin.Error("ui-enemy-marker-could-not-be-placed", $"The enemy marker could not be placed: {e}");
                return null;
            }
        }

        /// <summary>
        /// A note into the game's own chat, shown to the local player only.
        /// Whether it was posted.
        /// </summary>
        public static bool PostChatNotice(string text)
        {
            // An empty or null text is reported and returns false rather than throwing.
            if (string.IsNullOrEmpty(text))
            {
                Plugin.Error("ui-chat-notice-needs-text", "A chat notice needs a text.");
                return false;
            }
            try
            {
                var self = SNet.LocalPlayer;
                // With no local player, for example outside a session, the failure is reported
                // like any other and false is returned.
                if (self == null) throw new InvalidOperationException("there is no local player");
                PlayerChatManager.PostChatMessageLocaly(self, text, null);
                return true;
            }
            catch (Exception e)
            {
                Plugin.Error("ui-chat-notice-could-not-be-posted", $"The chat notice '{text}' could not be posted: {e}");
                return false;
            }
        }

        /// <summary>
        /// Claims a line of the weapon list by the text it hides.
        /// </summary>
        public static WeaponListLine ClaimWeaponListLine(string name)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("A weapon list line needs the text it hides.", nameof(name));
            return new WeaponListLine(name, null);
        }

        /// <summary>A picture from a file. Null when the file will not read or
        /// will not be a picture; cached, so a panel asking every time draws
        /// from one copy.</summary>
        public static Sprite LoadIcon(string path)
        {
            if (string.IsNullOrEmpty(path)) throw new ArgumentException("An icon needs a file path.", nameof(path));
            if (Icons.TryGetValue(path, out var known)) return known;
            // A failed load stores null under the path as well, so a file that would not read or
            // decode stays null on every later ask and is never read again.
            return Icons[path] = IconSprite(() => File.ReadAllBytes(path), Path.GetFileName(path), path);
        }

        /// <summary>A picture from a mod's own bytes, under the name the cache
        /// and a panel using it both know it by.</summary>
        public static Sprite LoadIcon(byte[] png, string name)
        {
            if (png == null) throw new ArgumentNullException(nameof(png));
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("An icon needs a name.", nameof(name));
            // The prefix keeps names given with bytes apart from file paths in the one shared
            // cache, so an icon named like a path never answers for that file.
            string key = "bytes:" + name;
            if (Icons.TryGetValue(key, out var known)) return known;
            // The first bytes given under a name are the ones kept. Later calls with the same name
            // return that sprite and ignore their own bytes, even if the bytes differ.
            return Icons[key] = IconSprite(() => png, name, name);
        }

        private static Sprite IconSprite(Func<byte[]> read, string name, string what)
        {
            try
            {
                // Decode returns null with an error text on failure. Throwing turns that into the
                // same reported null as a file that will not read.
                var texture = ForgeCore.Images.Decode(read(), out var read_error)
                    ?? throw new InvalidDataException(read_error);
                texture.name = "ForgeUI.Icon." + name;
                // HideAndDontSave keeps the cached texture from being unloaded with a scene or
                // saved with it.
                texture.hideFlags = HideFlags.HideAndDontSave;
                // A picture drawn at two or three screen pixels per source
                // pixel wants something nicer than "nearest neighbour".
                texture.filterMode = FilterMode.Bilinear;
                // Clamp keeps bilinear filtering from blending the opposite edge into the border
                // pixels.
                texture.wrapMode = TextureWrapMode.Clamp;
                // The longer side spans IconUnits units, whatever its size.
                var sprite = Sprite.Create(texture,
                    new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f),
                    Math.Max(texture.width, texture.height) / IconUnits);
                sprite.hideFlags = HideFlags.HideAndDontSave;
                return sprite;
            }
            catch (Exception e)
            {
                Plugin.Error("ui-icon-could-not-be-loaded", $"Icon {what} could not be loaded; no picture is shown: {e}");
                return null;
            }
        }

        /// <summary>Registers a gear name found as `find` under `key` in a
        /// mod's words file. See ForgeUI.GearNames.Register.</summary>
        public static void GearText(UITexts texts, string find, string key)
        {
            GearNames.Register(texts, find, key, byPacket: false);
        }

        /// <summary>Registers a gear name known as `packetName` under `key` in
        /// a mod's words file, matching its display names too. See
        /// ForgeUI.GearNames.Register.</summary>
        public static void GearName(UITexts texts, string packetName, string key)
        {
            GearNames.Register(texts, packetName, key, byPacket: true);
        }

        /// <summary>Registers the name shown for the gear `packetName`, asked
        /// of `name` as it is needed.</summary>
        public static void GearName(string packetName, Func<string> name)
        {
            GearNames.Register(packetName, name);
        }

        /// <summary>Loads a shader from an asset bundle a mod holds, under an
        /// id, once. Null when the bundle will not open, the asset is missing
        /// or the device does not support it
        /// (`ui-shader-could-not-be-loaded`); null after that too.</summary>
        public static Shader LoadShader(string id, Func<byte[]> bundle, string asset)
        {
            if (bundle == null) throw new ArgumentNullException(nameof(bundle));
            // A null id is stored and looked up as the empty string.
            if (Shaders.TryGetValue(id ?? "", out var known)) return known;
            Shader result = null;
            try
            {
                // The bundle's bytes are read only on a cache miss.
                var assets = ForgeCore.Assets.LoadBytes("EvtaNix.ForgeCore", id ?? "", bundle())
                    ?? throw new InvalidOperationException("the bundle cannot be opened");
                result = ForgeCore.Assets.Get<Shader>("EvtaNix.ForgeCore", assets, asset)
                    ?? throw new InvalidOperationException("the bundle has no shader " + asset);
                if (!result.isSupported)
                    throw new InvalidOperationException("the shader is not supported on this device");
                result.hideFlags = HideFlags.HideAndDontSave;
            }
            catch (Exception e)
            {
                // Get may already have set result before the isSupported check throws. Resetting
                // it here keeps an unsupported shader from being cached or returned.
                result = null;
                Plugin.Error("ui-shader-could-not-be-loaded", $"Shader '{id}' could not be loaded: {e}");
            }
            // The result is cached under the id even when it is null, so a failed id returns null
            // from the cache without calling bundle again.
            Shaders[id ?? ""] = result;
            return result;
        }

        /// <summary>Whether the visor is on.</summary>
        public static bool VisorEnabled => Plugin.VisorEnabled;

        // A surface made for a mod's own id. One per id, made on the mod's
        // own ask.
        public static UIKitMod Mod(string modId)
        {
            var problem = ModIds.Problem(modId, "mod ID");
            if (problem != null) throw new ArgumentException($"ForgeUI: {problem}.", nameof(modId));
            // Ids are compared case-sensitively here, unlike icon paths and language folders.
            if (!Mods.TryGetValue(modId, out var surface)) Mods.Add(modId, surface = new UIKitMod(modId));
            return surface;
        }

        /// <summary>ForgeUI's own surface.</summary>
        internal static UIKitMod Kit => Mod("EvtaNix.ForgeCore");

        /// <summary>The name an enemy's data block is shown by, from ForgeUI's
        /// own words. Null for a block with no such name.</summary>
        public static string EnemyName(string blockName)
        {
            var key = ForgeCore.EnemyNames.Key(blockName);
            // A block with no key returns null without touching ForgeUI's surface.
            return key == null ? null : Kit.Text(key);
        }

        /// <summary>The language the words are read in.</summary>
        public static string Language => UITexts.Language;

        /// <summary>Raised after the language changes, for a mod that draws
        /// its own words.</summary>
        public static event Action LanguageChanged;

        /// <summary>The words of a language folder. One reader per folder,
        /// kept by its full path.</summary>
        public static UITexts Texts(string folder)
        {
            if (string.IsNullOrEmpty(folder)) throw new ArgumentException("A language folder needs a path.", nameof(folder));
            // Keyed by full path, case-insensitively, so relative and absolute spellings of one
            // folder share one reader.
            string full = Path.GetFullPath(folder);
            return Folders.TryGetValue(full, out var known)
                ? known
                : Folders[full] = ForgeUI.Language.InFolder(full, full);
        }

        /// <summary>The words a full id's string is read from: that mod's
        /// own.</summary>
        internal static UITexts TextsOf(string fullId)
        {
            // Mod makes a surface for a mod id that has none yet, so asking for a string can
            // create one.
            return Mod(ModIds.Split(fullId).Item1).Texts;
        }

        /// <summary>The language changed: the menu bar, every listener, the
        /// gear names on screen and the picker are told, each on its own, so
        /// one failing does not stop the rest.</summary>
        internal static void LanguageSwitched()
        {
            // Each step is wrapped on its own. A failure in the menu bar, a listener or the gear
            // names does not keep the picker from refreshing.
            try { MenuBar.LanguageChanged(); }
            catch (Exception e) { Plugin.Error("ui-menu-bar-pages-could-not-change", $"Menu bar pages could not change language: {e}"); }
            // With no listeners the event is null, so an empty list is walked instead.
            foreach (var listener in LanguageChanged?.GetInvocationList() ?? Array.Empty<Delegate>())
            {
                // Each listener is called on its own, so one that throws is reported by name and
                // the rest still run.
                try { ((Action)listener)(); }
                catch (Exception e) { Plugin.Error("ui-language-change-listener-failed", $"A language change listener ({listener.Method.DeclaringType?.FullName}.{listener.Method.Name}) failed: {e}"); }
            }
            try { GearNames.LanguageChanged(); }
            catch (Exception e) { Plugin.Error("ui-gear-names-screen-could-not-change", $"Gear names on screen could not change language: {e}"); }
            try { RefreshPicker(); }
            catch (Exception e) { Plugin.Error("ui-picker-could-not-change-language", $"The picker could not change language: {e}"); }
        }

        /// <summary>Opens the picker on the lobby bar for a source, or closes
        /// it.</summary>
        public static void TogglePicker(CellMenu.CM_PlayerLobbyBar bar, PickerSource source)
        {
            Picker.Toggle(bar, source);
        }

        /// <summary>Closes the picker.</summary>
        public static void ClosePicker()
        {
            Picker.Close("ClosePicker");
        }

        /// <summary>Whether the picker is up with the rows a source showed it with.</summary>
        public static bool IsShowing(PickerSource source)
        {
            return Picker.Current?.Source == source;
        }

        /// <summary>Has the picker that is up read its rows again.</summary>
        public static void RefreshPicker()
        {
            Picker.Current?.Refresh();
        }

        /// <summary>Whether the player has a game screen of their own up.</summary>
        public static bool GameScreenOpen => HudFocus.Away;

        /// <summary>Pings a point to the team, as the game does it. `at` is
        /// the world point the ping is put on (UIKit.AimPoint); `style` is the
        /// marker the game draws for it.</summary>
        public static void Ping(Player.PlayerAgent player, Vector3 at, eNavMarkerStyle style = PingStyle)
        {
            GuiManager.AttemptSetPlayerPingStatus(player, true, at, style);
        }

        /// <summary>Takes back a ping the game put up for a player.</summary>
        public static void ClearPing(Player.PlayerAgent player)
        {
            // This sends the ping status as off, with a zero point and the default style.
            GuiManager.AttemptSetPlayerPingStatus(player, false, Vector3.zero, PingStyle);
        }

        /// <summary>Where the local player's camera ray hits, as a point in
        /// the world to put a ping on (UIKit.Ping). False when there is no
        /// such point.</summary>
        public static bool AimPoint(out Vector3 at)
        {
            // The out value is set before any return, so a false result leaves it at zero.
            at = new Vector3();
            var agent = Players.Local;
            // A collected agent or camera has lost its game-side object, so it is treated as
            // absent.
            var fps = agent == null || agent.WasCollected ? null : agent.FPSCamera;
            if (fps == null || fps.WasCollected || fps.CameraRayObject == null) return false;
            at = fps.CameraRayPos;
            return true;
        }

        /// <summary>How far from each edge of the screen an interface should
        /// keep (the HudSafeMargin setting).</summary>
        public static float SafeMargin => Plugin.HudSafeMargin;

        /// <summary>A sprite the game itself has, by its name. Found sprites
        /// are kept; a name with nothing behind it makes the game's sprites
        /// be scanned again no more than once every GameRetrySeconds. Null
        /// when there is none.</summary>
        public static Sprite GameSprite(string name)
        {
            // A sprite Unity has destroyed compares equal to null here, so a stale entry falls
            // through to a rescan rather than being returned.
            if (GameSprites.TryGetValue(name, out var found) && found != null) return found;
            // A missing name rescans at most once every GameRetrySeconds. A name asked for every
            // frame and never found costs one scan per two seconds, and returns null in between.
            if (Frame.UnscaledTime < _nextGameScan) return null;
            // The next scan time is set before scanning, so a scan that throws is not repeated on
            // every call.
            _nextGameScan = Frame.UnscaledTime + GameRetrySeconds;
            // The cache is rebuilt from scratch, so sprites Unity no longer has drop out of it.
            GameSprites.Clear();
            foreach (var obj in Resources.FindObjectsOfTypeAll(Il2CppType.Of<Sprite>()))
            {
                var sprite = obj?.TryCast<Sprite>();
                // TryAdd keeps the first sprite found under a name; later ones with the same name
                // are skipped.
                if (sprite != null) GameSprites.TryAdd(sprite.name, sprite);
            }
            return GameSprites.TryGetValue(name, out found) ? found : null;
        }

        /// <summary>ForgeUI's own icon, by its name in the icon book.</summary>
        public static Sprite Icon(string name)
        {
            return UIKitIcons.Book.Find(name);
        }

        /// <summary>Takes a weapon off the game's weapon list by its item
        /// ID.</summary>
        public static void HideInWeaponList(uint itemId)
        {
            WeaponListHidden.Add(itemId);
        }

        /// <summary>The game's compass points.</summary>
        public static GameCompass Compass { get; } = new GameCompass();

        private static readonly GameVitals VitalsReading = new GameVitals();
        /// <summary>The teammates' suits and health.</summary>
        public static GameTeammates Teammates { get; } = new GameTeammates();
        internal static readonly GameObjectives ObjectivesReading = new GameObjectives();
        internal static readonly GameInteraction InteractionReading = new GameInteraction();
        private static readonly GameScan ScanReading = new GameScan();
        private static readonly GameSubtitles SubtitlesReading = new GameSubtitles();
        internal static readonly GameInventory InventoryReading = new GameInventory();
        private static readonly GameWardenIntel IntelReading = new GameWardenIntel();
        internal static readonly GamePickups PickupsReading = new GamePickups();
        private static readonly GameBoosters BoostersReading = new GameBoosters();
        public static GameLocation Location { get; } = new GameLocation();

        internal static readonly GameResupplies ResuppliesReading = new GameResupplies();

        /// <summary>
        /// Paths compare case-insensitively, so two spellings of one file share an entry.
        /// </summary>
        private static readonly Dictionary<string, Sprite> Icons = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);

        private static readonly Dictionary<string, Shader> Shaders = new Dictionary<string, Shader>(StringComparer.Ordinal);

        private static readonly Dictionary<string, UIKitMod> Mods = new Dictionary<string, UIKitMod>(StringComparer.Ordinal);

        /// <summary>How much the panels glow at their edges.</summary>
        public static HudGlowSettings HudGlow { get; } = new HudGlowSettings();

        /// <summary>How the panels are framed.</summary>
        public static HudFringeSettings HudFringe { get; } = new HudFringeSettings();

        private static readonly Dictionary<string, UITexts> Folders =
            new Dictionary<string, UITexts>(StringComparer.OrdinalIgnoreCase);

        private static readonly Dictionary<string, Sprite> GameSprites = new Dictionary<string, Sprite>(StringComparer.Ordinal);
        /// <summary>
        /// Negative infinity lets the first miss scan at once.
        /// </summary>
        private static float _nextGameScan = float.NegativeInfinity;
        // How many units an icon's longer side spans.
        private const float IconUnits = 2.56f;

        // How long to wait between rescans of the game's sprites, for a name
        // that turned out to have none.
        private const float GameRetrySeconds = 2f;

        // The options a world marker is placed with, and the one added for
        // its distance.
        private const NavMarkerOption WorldMarkerOptions = (NavMarkerOption)16;
        private const NavMarkerOption WorldMarkerDistance = (NavMarkerOption)8;

        // The options an enemy marker is placed with.
        private const NavMarkerOption EnemyMarkerOptions = (NavMarkerOption)152;

        // The marker style a ping is drawn with by default.
        private const eNavMarkerStyle PingStyle = (eNavMarkerStyle)1;
    }

    /// <summary>The game's compass points (UIKit.Compass): the locator beacon
    /// and the terminal ping, the teammates and the HUD waypoints, located
    /// from the gameplay camera. Read once a frame.</summary>
    public sealed class GameCompass
    {
        /// <summary>How many teammates are kept.</summary>
        private const int Slots = 4;

        /// <summary>How many waypoints there is room for.</summary>
        private const int ModPoints = 32;

        /// <summary>The two beacons, the teammates and the waypoints.</summary>
        private const int Capacity = 2 + Slots + ModPoints;

        /// <summary>How often, in seconds, the beacons, the camera and the
        /// teammates are looked up again.</summary>
        private const float LookupEvery = 1f;

        private SNet_StateReplicator<pNavMarkerState, pNavMarkerInteraction> _locator, _terminal;
        private int _mateCount;
        private Transform _eye;
        private readonly CompassReading _reading = new CompassReading(Capacity);
        private readonly Player.PlayerAgent[] _mates = new Player.PlayerAgent[Slots];
        /// <summary>
        /// _mates, _mateSlot and _mateColour are parallel and indexed by the same mate index. Only
        /// the first _mateCount entries are valid.
        /// </summary>
        private readonly int[] _mateSlot = new int[Slots];
        private readonly Color[] _mateColour = new Color[Slots];
        /// <summary>
        /// Starts at -1 so the first Read never matches a frame count.
        /// </summary>
        private int _frame = -1;
        /// <summary>
        /// Negative infinity makes the first Read do a lookup.
        /// </summary>
        private float _lookupAt = float.NegativeInfinity;
        private bool _failing;

        internal GameCompass()
        {
        }

        /// <summary>How many points there are.</summary>
        public int Count
        {
            get
            {
                Read();
                return _reading.Count;
            }
        }

        /// <summary>One point. Null when there is no such point.</summary>
        public CompassPoint Get(int index)
        {
            Read();
            return _reading.Get(index);
        }

        private void Read()
        {
            // One reading per frame. Count and Get called in the same frame see the same points,
            // and each later call that frame returns at once.
            if (_frame == Frame.Count) return;
            // The frame is marked before the try, so a failing read is not tried again until the
            // next frame.
            _frame = Frame.Count;
            _reading.Begin();
            try
            {
                float now = Frame.UnscaledTime;
                // A lost or collected camera forces a lookup at once, without waiting out
                // LookupEvery.
                if (now >= _lookupAt || _eye == null || _eye.WasCollected)
                {
                    _lookupAt = now + LookupEvery;
                    Lookup();
                }
                // With no camera there is nothing to locate against, so the reading stays empty
                // for this frame.
                if (_eye == null || _eye.WasCollected) return;
                Beacon(_locator, CompassPointKind.Locator);
                Beacon(_terminal, CompassPointKind.TerminalPing);
                for (int i = 0; i < _mateCount; i++)
                {
                    var mate = _mates[i];
                    if (mate == null || mate.WasCollected) continue;
                    var at = mate.Position;
                    var c = _mateColour[i];
                    _reading.Add(at.x, at.y, at.z, CompassPointKind.Teammate, _mateSlot[i],
                        automatic: true, c.r, c.g, c.b, mapVisible: false);
                }
                HudWaypoints.AddToCompass(_reading);
                var eye = _eye.position;
                var look = _eye.forward;
                // Only the horizontal part of the look direction is passed, as with UIKit.Bearing.
                _reading.Locate(eye.x, eye.y, eye.z, look.x, look.z);
                _failing = false;
            }
            catch (Exception e)
            {
                // Points added before the failure are dropped, so a failed frame shows no points
                // rather than some of them.
                _reading.Begin();
                // Only the first failure in a run is reported. A successful read clears _failing,
                // so the next failure after that is reported again.
                if (!_failing) Plugin.Error("ui-reading-games-compass-points-failed", $"Reading the game's compass points failed (no points until it reads again): {e}");
                _failing = true;
            }
        }

        private void Beacon(SNet_StateReplicator<pNavMarkerState, pNavMarkerInteraction> beacon, CompassPointKind kind)
        {
            if (beacon == null || beacon.WasCollected) return;
            var state = beacon.State;
            // A beacon is shown only while its status equals the enum's default value; any other
            // status leaves it out.
            if (state.status != default(eNavMarkerStatus)) return;
            var at = state.worldPos;
            // Beacons belong to no player slot (-1) and are drawn white.
            _reading.Add(at.x, at.y, at.z, kind, holder: -1,
                automatic: false, 1f, 1f, 1f, mapVisible: false);
        }

        private void Lookup()
        {
            _mateCount = 0;
            _locator = _terminal = null;
            var camera = HudScreen.WorldCamera();
            _eye = camera != null ? camera.transform : null;
            var gui = GuiManager.Current;
            if (gui != null && !gui.WasCollected)
            {
                _locator = Replicator(gui.m_locatorBeacon);
                _terminal = Replicator(gui.m_terminalPing);
            }
            // The lambda is static and cannot capture, so this is passed through as its state.
            Players.Each(this, static (self, info) => self.AddMate(info));
            // Slots no teammate fills this time are let go.
            for (int i = _mateCount; i < Slots; i++) _mates[i] = null;
        }

        private void AddMate(PlayerInfo info)
        {
            // Only up to Slots teammates are kept, and the local player is never one of them.
            // Anyone after the fourth is dropped.
            if (_mateCount >= Slots || info.IsLocal) return;
            var owner = info.Agent.Owner;
            _mates[_mateCount] = info.Agent;
            _mateSlot[_mateCount] = info.Slot;
            // A teammate whose agent has no owner shows in white.
            _mateColour[_mateCount] = owner != null ? owner.PlayerColor : Color.white;
            _mateCount++;
        }

        /// <summary>The replicator a map beacon keeps its state in, when it is
        /// up.</summary>
        private static SNet_StateReplicator<pNavMarkerState, pNavMarkerInteraction> Replicator(SyncedNavMarkerWrapper wrapper)
        {
            return wrapper == null || wrapper.WasCollected ? null : wrapper.m_stateReplicator;
        }
    }

    /// <summary>A claim that hides parts of the game's own HUD while it is
    /// active.</summary>
    public sealed class GameHudHide
    {
        internal GameHudHide(string id, GameHudClaims.Claim claim)
        {
            Id = id;
            Claim = claim;
        }

        internal GameHudClaims.Claim Claim { get; }

        public string Id { get; }

        /// <summary>Whether a claim can be taken now.</summary>
        public static bool CanHold => GameHud.CanHold(out _);

        /// <summary>Whether the claim is active. Turning it on when it cannot
        /// be taken is reported ("ui-game-hud-claim-not-taken") and leaves it
        /// off.</summary>
        public bool Active
        {
            get => Claim.Active;
            set
            {
                // Setting the current value does nothing, so it is not reported or passed on
                // twice.
                if (Claim.Active == value) return;
                // Only turning on is checked; turning off always goes through.
                if (value && !GameHud.CanHold(out var why))
                {
                    Plugin.Error("ui-game-hud-claim-not-taken", $"Game HUD claim '{Id}' not taken: {why}.");
                    return;
                }
                GameHud.Claims.SetActive(Claim, value);
            }
        }

        /// <summary>What the claim hides while it is active.</summary>
        public GameHudPart Hides
        {
            get => Claim.Hides;
            set => GameHud.Claims.SetHides(Claim, value);
        }

        /// <summary>What stays up while Hides is hidden.</summary>
        public GameHudPart Keep
        {
            get => Claim.Keep;
            set => GameHud.Claims.SetKeep(Claim, value);
        }

        /// <summary>Raised when the claim is released.</summary>
        public event Action<GameHudRelease> Released;

        internal void OnReleased(GameHudRelease why)
        {
            Released?.Invoke(why);
        }

        /// <summary>Turns the claim off and removes it.</summary>
        public void Remove()
        {
            // The claim is turned off before it is unregistered and removed from the claims.
            GameHud.Claims.SetActive(Claim, false);
            GameHud.Unregister(Id, this);
            GameHud.Claims.Remove(Claim);
        }
    }

    /// <summary>A claim that moves the game's own chat log into a mod's own
    /// space while it is active.</summary>
    public sealed class GameChatMove
    {
        internal GameChatMove(string id, GameHudClaims.Claim claim, ChatSpace space, float width, int lines)
        {
            Id = id;
            Claim = claim;
            Space = space;
            Width = width;
            Lines = lines;
        }

        /// <summary>What starts and stops the move, by the same rules a
        /// HUD claim does.</summary>
        internal GameHudClaims.Claim Claim { get; }

        /// <summary>The space the chat log is kept in.</summary>
        internal ChatSpace Space { get; }

        /// <summary>The width of the space.</summary>
        internal float Width { get; }

        /// <summary>How many lines of the log are moved.</summary>
        internal int Lines { get; }

        /// <summary>This claim's own name.</summary>
        public string Id { get; }

        /// <summary>How the lines read.</summary>
        public ChatLook Look { get; set; }

        /// <summary>The accent colour.</summary>
        public Color Accent { get; set; } = UIKitColors.Cockpit;

        /// <summary>Whether the move is active. Turning it on when it cannot
        /// be taken is reported ("ui-chat-move-not-taken") and leaves it
        /// off.</summary>
        public bool Active
        {
            get => Claim.Active;
            set
            {
                if (Claim.Active == value) return;
                // Only turning on is checked; turning off always goes through.
                if (value && !GameHud.CanHold(out var why))
                {
                    Plugin.Error("ui-chat-move-not-taken", $"Chat move '{Id}' not taken: {why}.");
                    return;
                }
                GameHud.Claims.SetActive(Claim, value);
            }
        }

        /// <summary>Raised when the claim is released.</summary>
        public event Action<GameHudRelease> Released;

        internal void OnReleased(GameHudRelease why)
        {
            Released?.Invoke(why);
        }

        /// <summary>Turns the move off and removes it and its space.</summary>
        public void Remove()
        {
            GameHud.Claims.SetActive(Claim, false);
            GameHud.Unregister(Id, this);
            GameHud.Claims.Remove(Claim);
            // The space is removed last, after the move is off and its claim is gone.
            Space.Remove();
        }
    }
}
