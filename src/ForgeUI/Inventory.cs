using BepInEx.Unity.IL2CPP;
using Gear;
using GTFO.API;
using Il2CppInterop.Runtime;
using Player;
using ForgeCore;
using System;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ForgeUI;

// One row of the weapon list: the slot, its key, kind and name, and the magazine and reserve it holds.
public readonly struct InventoryRow
{
    /// <summary>
    /// Every field is kept as given; TotalRel and WithAmmo treat -1 in Clip or Reserve as not
    /// counted.
    /// </summary>
    internal InventoryRow(Player.InventorySlot slot, string key, string kind, string name, bool selected, int clip, int reserve, float reserveRel, bool infinite, float stamina, Sprite icon, int clipSize, int reserveMax)
    {
        Slot = slot; Key = key; Kind = kind; Name = name; Selected = selected; Clip = clip; Reserve = reserve;
        ReserveRel = reserveRel; Infinite = infinite; Stamina = stamina; Icon = icon; ClipSize = clipSize; ReserveMax = reserveMax;
    }

    public Player.InventorySlot Slot { get; }
    public string Key { get; }
    public string Kind { get; }
    public string Name { get; }
    public bool Selected { get; }
    public int Clip { get; }
    public int Reserve { get; }
    public float ReserveRel { get; }
    public bool Infinite { get; }
    public float Stamina { get; }
    public Sprite Icon { get; }
    public int ClipSize { get; }
    public int ReserveMax { get; }

    // Clip and reserve together against what both hold at most; -1 where either is not counted.
    public float TotalRel =>
        Clip < 0 || Reserve < 0 || ClipSize <= 0 || ReserveMax < 0
            ? -1f
            : Math.Clamp((float)(Clip + Reserve) / (ClipSize + ReserveMax), 0f, 1f);

    /// <summary>
    /// Row applies the melee stamina at read time, so a stored row's stamina is never the current
    /// one.
    /// </summary>
    internal InventoryRow WithStamina(float stamina) =>
        new InventoryRow(Slot, Key, Kind, Name, Selected, Clip, Reserve, ReserveRel, Infinite, stamina, Icon, ClipSize, ReserveMax);

    // The loadout's own counts replace the row's; a size it does not know keeps the row's.
    internal InventoryRow WithAmmo(in LoadoutAmmo ammo) =>
        new InventoryRow(Slot, Key, Kind, Name, Selected, ammo.Clip, ammo.Reserve,
            ammo.ReserveMax > 0 ? Math.Clamp((float)ammo.Reserve / ammo.ReserveMax, 0f, 1f) : ReserveRel,
            Infinite, Stamina, Icon,
            ammo.ClipSize > 0 ? ammo.ClipSize : ClipSize,
            ammo.ReserveMax > 0 ? ammo.ReserveMax : ReserveMax);
}

// The local player's weapon and tool list as the game's inventory HUD holds it: the rows, the wielded item's aim and reload,
// the magazine the corner shows, the deployed sentry and a carried object.
public sealed partial class GameInventory
{
    /// <summary>
    /// Rows past this are never stored.
    /// </summary>
    private const int Max = 12;

    // How often the carried object is read again, and how often the key bindings are.
    private const float CarryEvery = 0.1f;
    private const float KeysEvery = 1f;

    private readonly InventoryRow[] _rows = new InventoryRow[Max];

    // The game's own item behind each row, parallel to it.
    private readonly nint[] _items = new nint[Max];
    private int _count;
    private bool _numbers;
    private bool _names;

    // A row took its picture off an item still being read: ask once more, when it can have finished.
    private bool _picturePending;
    /// <summary>
    /// One more than the rows, because RefreshKeys walks slot values 0 through Max inclusive.
    /// </summary>
    private readonly string[] _keys = new string[Max + 1];

    // The melee stamina the game last showed; -1 before any.
    private float _stamina = -1f;
    /// <summary>
    /// Parallel to _rows; RefreshHeld only looks at the first _count entries.
    /// </summary>
    private readonly SlotFacts[] _facts = new SlotFacts[Max];
    public HeldMagazine Held { get; private set; } = HeldMagazine.Unlimited;
    private string _heldText = "∞";
    /// <summary>
    /// -2 is neither a clip count nor the -1 used for unlimited, so the first RefreshHeld always
    /// writes the text.
    /// </summary>
    private int _heldTextFor = -2;
    public string HeldText => _heldText;
    public bool Aiming { get; private set; }
    public float ReloadProgress { get; private set; } = -1f;
    public float SentryAmmo { get; private set; } = -1f;
    public string CarryDropKey { get; private set; } = "";
    private float _nextCarry, _nextKeys;
    private nint _carried;
    private bool _subscribed;

    // When the reload being read began and how long the game gave it.
    private float _reloadFrom, _reloadFor;
    public event Action Changed;

    /// <summary>
    /// Keys start as "", the same as an unbound slot, so only a slot that is bound counts as a
    /// change on the first pass.
    /// </summary>
    internal GameInventory()

    {
        for (int i = 0; i < _keys.Length; i++) _keys[i] = "";
        CarryName = "";
    }

    public int Version { get; private set; }

    public int Count => _count;

    public InventoryRow Row(int index)
    {
        // The uint cast also rejects negative indexes with the same single compare.
        if ((uint)index >= (uint)_count) throw new ArgumentOutOfRangeException(nameof(index));
        var row = _rows[index];

        // Melee's stamina is kept apart from the rows, so its row is built here.
        return row.Slot == Player.InventorySlot.GearMelee ? row.WithStamina(_stamina) : row;
    }

    // The local player's own sentry, learned from the game's spawn hook.
    private SentryGunInstance _sentry;
    private float _nextDropKey;
    public bool Carrying { get; private set; }
    public string CarryName { get; private set; }

    public bool Flashlight { get; internal set; }

    // A name a row took off an item no reader has caught up to yet: bring the list back to the items once more.
    internal void MarkNamesDirty() => _names = true;

    internal void MarkNumbersDirty() => _numbers = true;

    // Re-reads everything the list carries on the next tick.
    internal void ReadInFull() => _numbers = _names = true;

    internal void Tick()
    {
        float now = Frame.UnscaledTime;
        bool dirty = false;

        // The sentry hook is joined on the first tick rather than in the constructor, and only
        // once.
        if (!_subscribed)
        {
            _subscribed = true;
            GameHooks.SentrySpawned.After((call, _) => SentrySpawned(call.Item1, call.Item2));
        }

        try
        {
            ReadAim();
            ReadSentry();

            if (now >= _nextCarry)
            {
                _nextCarry = now + CarryEvery;
                dirty |= ReadCarry();
            }

            bool keys = now >= _nextKeys;
            if (keys) _nextKeys = now + KeysEvery;

            // A picture still pending is asked for again at the slow beat, with the names.
            if (_numbers || _names || keys)
            {
                // A pending picture is retried only on the one-second key beat, so an icon still
                // loading is not asked for every frame.
                bool pictures = keys && _picturePending;
                // Cleared before Rebuild because ModelIcon may set it again while the rows are
                // read.
                _picturePending = false;
                dirty |= Rebuild(_names || pictures, keys);
            }
        }
        catch (Exception e)
        {
            // The failure is logged and the tick goes on; a listener is not told of a half-read
            // list.
            Plugin.Error("ui-reading-weapon-list-failed", "Reading the weapon list failed: " + e);
        }

        // The flags are cleared even after a failed read, so a list that keeps throwing is read
        // again only on the next hook or the next key beat, not every frame.
        _numbers = _names = false;
        if (dirty) Bump();
    }

    // Tells the listeners the list changed.
    internal void Bump()
    {
        // Version goes up before the listeners run, so a listener reading it sees the new number.
        Version++;
        // A throwing listener is logged rather than passed up into Tick or Clear; listeners after
        // it in the list are not called for this change.
        try { Changed?.Invoke(); } catch (Exception e) { Plugin.Error("ui-inventory-listener-failed", "An inventory listener failed: " + e); }
    }

    // Whether the wielded item is reloading.
    public bool Reloading { get; private set; }

    // Aim and reload of the wielded item; the reload's progress is timed from its start against the game's reload time.
    private void ReadAim()
    {
        Player.PlayerAgent local = Players.Local;
        PlayerInventoryBase inventory = local != null && !local.WasCollected ? local.Inventory : null;
        ItemEquippable item = inventory != null && !inventory.WasCollected ? inventory.WieldedItem : null;
        bool present = item != null && !item.WasCollected;

        Aiming = present && item.AimButtonHeld;

        bool reloading = present && item.IsReloading;
        float time = Frame.GameTime;
        // The start is taken only when the reload begins, so the reload time read there holds for
        // the whole reload.
        if (reloading && !Reloading)
        {
            _reloadFrom = time;
            _reloadFor = item.ReloadTime;
        }

        Reloading = reloading;
        // With 2 s of reload and 0.5 s gone this reads 0.25; a reload time of zero reads as
        // finished (1), and no reload reads -1.
        ReloadProgress = reloading
            ? _reloadFor > 0f ? Ease.Clamp01((time - _reloadFrom) / _reloadFor) : 1f
            : -1f;
    }

    // Keeps a spawned sentry when its owner is the local player.
    private void SentrySpawned(SentryGunInstance sentry, pGearSpawnData data)
    {
        try
        {
            Player.PlayerAgent local = Players.Local;
            if (local == null || local.WasCollected || sentry == null || sentry.WasCollected || ForgeCore.Gear.IsToolSlotKept(sentry.Pointer))
                return;

            // Players are compared by native pointer, the game object behind each wrapper.
            if (data.owner.TryGetPlayer(out SNetwork.SNet_Player owner) && owner != null
                && local.Owner != null && owner.Pointer == local.Owner.Pointer)
                _sentry = sentry;
        }
        catch (Exception e)
        {
            Plugin.Error("ui-sentry-owner-unreadable", "A spawned sentry's owner could not be read; the weapon list shows no sentry row for it: " + e);
        }
    }

    // The kept sentry's ammo while the local tool is deployed; otherwise the sentry is let go.
    private void ReadSentry()
    {
        SentryGunInstance sentry = _sentry;
        // The sentry is let go as soon as the class tool is no longer deployed, so an old sentry
        // is never read again.
        bool deployed = sentry != null && !sentry.WasCollected && PlayerBackpackManager.LocalBackpack is { } backpack
            && backpack.IsDeployed(Player.InventorySlot.GearClass);
        if (!deployed)
        {
            _sentry = null;
            SentryAmmo = -1f;
            return;
        }

        float max = sentry.AmmoMaxCap;
        // 150 rounds of 300 read 0.5; a cap of zero reads -1, as if there were no sentry.
        SentryAmmo = max > 0f ? Ease.Clamp01(sentry.Ammo / max) : -1f;
    }

    // The magazine the corner shows, picked from the slots' facts; its text is rebuilt only when the clip changes.
    private void RefreshHeld()
    {
        HeldMagazine held = HeldMagazine.Pick(_facts.AsSpan(0, _count));
        Held = held;
        int clip = held.Limited ? held.Clip : -1;
        // The text is rebuilt only when the clip count changes, not on every refresh.
        if (clip == _heldTextFor) return;
        _heldTextFor = clip;

        _heldText = held.Limited ? clip.ToString(CultureInfo.InvariantCulture) : "∞";
    }

    // The key a carried object is put down with, read off the game's own drop interaction on it.
    private string DropKey(Item item)
    {
        var carry = item.TryCast<CarryItemEquippableFirstPerson>();
        var drop = carry?.m_interactDropItem;
        // An unbound drop input reads as "".
        if (drop != null && !drop.WasCollected) return UIKitKeys.Binding(drop.m_input, "");

        Plugin.Error("ui-carry-item-no-drop-key", "The carried object " + item.PublicName + " has no drop interaction of the game's; the weapon list shows no drop key for it.");
        return "";
    }

    // The key bound to each slot; a change marks the names to be read again.
    private void RefreshKeys(ref bool names)
    {
        for (int i = 0; i <= Max; i++)
        {
            // Each index is read as a slot value; slots with no select action get "" at 279.
            var slot = (Player.InventorySlot)(byte)i;
            var action = ActionOf(slot);
            string key = action == InputAction.None ? "" : UIKitKeys.Binding(action, "");
            if (key != _keys[i]) { _keys[i] = key; names = true; }
        }
    }

    // The slots whose row shows the item's model rather than the game's icon.
    private static bool ModelPictured(Player.InventorySlot slot) =>
        slot is Player.InventorySlot.ResourcePack or Player.InventorySlot.Consumable or Player.InventorySlot.InLevelCarry or Player.InventorySlot.InPocket;

    // The model's own picture, cached per item; a picture not ready yet is asked for again later.
    private Sprite ModelIcon(Player.InventorySlot slot)
    {
        var backpack = Players.Local != null ? PlayerBackpackManager.LocalBackpack : null;
        Item item = backpack != null && backpack.TryGetBackpackItem(slot, out var holder) && holder != null && holder.IsLoaded ? holder.Instance : null;
        var icon = ItemModelIcons.Of(item);
        // A missing picture is retried only while there is no item or the item's picture is still
        // being made; otherwise it stays missing.
        if (icon == null && (item == null || ItemModelIcons.Waiting(item)))
            _picturePending = true;
        return icon;
    }

    private static InputAction ActionOf(Player.InventorySlot slot) => slot switch
    {
        Player.InventorySlot.GearMelee => InputAction.SelectMelee,
        Player.InventorySlot.GearStandard => InputAction.SelectStandard,
        Player.InventorySlot.GearSpecial => InputAction.SelectSpecial,
        Player.InventorySlot.GearClass => InputAction.SelectTool,
        Player.InventorySlot.ResourcePack => InputAction.SelectResourcePack,
        Player.InventorySlot.Consumable => InputAction.SelectConsumable,
        Player.InventorySlot.HackingTool => InputAction.SelectHackingTool,
        _ => InputAction.None,
    };

    /// <summary>
    /// Stamina is left out because Row applies it at read time; strings compare by ordinal.
    /// </summary>
    private static bool Same(in InventoryRow a, in InventoryRow b) =>
        a.Slot == b.Slot
        && a.Selected == b.Selected && a.Clip == b.Clip && a.Reserve == b.Reserve
        && a.ReserveRel == b.ReserveRel && a.Infinite == b.Infinite && a.ClipSize == b.ClipSize
        && a.ReserveMax == b.ReserveMax
        && a.Icon == b.Icon
        && string.Equals(a.Key, b.Key, StringComparison.Ordinal)
        && string.Equals(a.Kind, b.Kind, StringComparison.Ordinal)
        && string.Equals(a.Name, b.Name, StringComparison.Ordinal);

    // Throws away what was last read for the session it was read in; the next read starts from nothing rather than from a value.
    internal void Clear()
    {
        Array.Clear(_rows, 0, Max);
        Array.Clear(_items, 0, Max);
        // Taken before the reset; listeners are told only when a list, a carry or a light was
        // showing.
        bool changed = _count != 0 || Carrying || Flashlight;
        _count = 0;

        // The magazine points at a magazine of the dead level until the next read replaces it: left as it is it would put an empty clip in the corner.
        Array.Clear(_facts, 0, Max);
        // With _count at zero this picks from an empty set, so the corner goes back to unlimited.
        RefreshHeld();
        Aiming = false;

        Carrying = false;
        CarryName = "";
        CarryDropKey = "";
        _carried = IntPtr.Zero;

        // A reload only runs while the level does, so nothing of the old one is carried into the next.
        Reloading = false;
        ReloadProgress = SentryAmmo = -1f;
        _sentry = null;

        // A light was worn in the level that ended, not carried into the next.
        Flashlight = false;
        _stamina = -1f;
        // Zeroed timers let the first tick of the next level read the carry and the keys at once.
        _nextCarry = _nextKeys = 0f;
        _numbers = _names = false;
        if (changed) Bump();
    }

    // The game redrew an item's state or icon: the names are read again.
    [PatchGroup(PatchGroup.Inventory)]
    [HarmonyPatch]
    private static class Names
    {
        private static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(PUI_InventoryItem), nameof(PUI_InventoryItem.SetState));
            yield return AccessTools.Method(typeof(PUI_InventoryItem), "SetIcon");
        }

        /// <summary>
        /// The patch is static, so it marks the one UIKit.Inventory instance, whichever item was
        /// redrawn.
        /// </summary>
        private static void Postfix() => UIKit.Inventory._names = true;
    }

    // The game updated an item's ammo: the numbers are read again.
    [PatchGroup(PatchGroup.Inventory)]
    [HarmonyPatch]
    private static class Numbers
    {
        private static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(PUI_Inventory), nameof(PUI_InventoryItem.OnAmmoUpdated)) is var _ ? AccessTools.Method(typeof(PUI_InventoryItem), nameof(PUI_InventoryItem.OnAmmoUpdated)) : null;
        }

        private static void Postfix() => UIKit.Inventory._numbers = true;
    }

    // The melee stamina the game shows.
    [PatchGroup(PatchGroup.Inventory)]
    [HarmonyPatch]
    private static class Stamina
    {
        private static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(PUI_Inventory), nameof(PUI_Inventory.SetMeleeStamina));
        }

        /// <summary>
        /// Stored clamped to 0..1; -1 stays only until the game first draws the stamina.
        /// </summary>
        private static void Postfix(float stamina) => UIKit.Inventory._stamina = Ease.Clamp01(stamina);
    }

    // The reading is taken to nothing the moment the level is cleaned up.
    [PatchGroup(PatchGroup.Inventory)]
    [HarmonyPatch(typeof(PlayerGuiLayer), nameof(PlayerGuiLayer.OnLevelCleanup))]
    private static class Cleanup
    {
        /// <summary>
        /// Runs after the game's own cleanup, so the next level starts from empty rows.
        /// </summary>
        private static void Postfix() => UIKit.Inventory.Clear();
    }
}

// Where the player stands: the zone of the course node, read twice a second, the camera's heading and the height.
public sealed class GameLocation
{
    private const float ZoneEvery = 0.5f;

    private readonly LocationReadout _readout = new LocationReadout();
    private int _frame = -1;
    private float _zoneAt = -1f;

    internal GameLocation() { }

    public string Zone { get { Read(); return _readout.Zone; } }

    public string Heading { get { Read(); return _readout.Heading; } }

    public string Altitude { get { Read(); return _readout.Altitude; } }

    public int Version { get { Read(); return _readout.Version; } }

    private void Read()
    {
        // Read at most once per frame, however many properties are asked.
        if (_frame == Frame.Count) return;
        _frame = Frame.Count;

        try
        {
            Player.PlayerAgent local = Players.Local;
            if (local == null || local.WasCollected)
            {
                _readout.Clear();
                // Reset so the zone is read at once when a local player is back.
                _zoneAt = -1f;
                return;
            }

            float now = Frame.GameTime;
            if (now >= _zoneAt)
            {
                _zoneAt = now + ZoneEvery;
                AIGraph.AIG_CourseNode node = local.CourseNode;
                _readout.SetZone(node != null && node.m_zone != null ? node.m_zone.NavInfo.Number : (int?)null);
            }

            // Without an FPS camera the heading comes from the body's facing.
            Vector3 forward = local.FPSCamera != null ? local.FPSCamera.Forward : local.transform.forward;
            _readout.SetHeading(forward.x, forward.z);
            _readout.SetAltitude(local.transform.position.y);
        }
        catch (Exception e)
        {
            Plugin.Error("ui-location-readout-could-not-be-read", "The location readout could not be read: " + e);
        }
    }
}
