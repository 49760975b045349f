using Enemies;
using Gear;
using Player;
using ForgeCore;
using System;
using HarmonyLib;

namespace ForgeUI;

// The local player's health, infection and heart, and whether the player is down or held, read from the player's own agent
// and the game's status HUD.
public sealed class GameVitals
{
    private float _health;
    private float _infection;
    private float _heartPulse;
    private float _heartLevel;
    private int _heartRate;
    private bool _alive;
    private bool _downed;
    private bool _lowStamina;
    private PlayerHold _held;

    public float Health { get { Read(); return _health; } }
    public float Infection { get { Read(); return _infection; } }
    public int HeartRate { get { Read(); return _heartRate; } }
    public float HeartPulse { get { Read(); return _heartPulse; } }
    public float HeartLevel { get { Read(); return _heartLevel; } }
    public bool Alive { get { Read(); return _alive; } }
    public bool Downed { get { Read(); return _downed; } }
    public bool LowStamina { get { Read(); return _lowStamina; } }
    /// <summary>
    /// Set only by the HealthShown patch and not cleared in Read: it keeps the last value the game
    /// drew.
    /// </summary>
    public bool MeleeBuff { get; private set; }
    public PlayerHold Held { get { Read(); return _held; } }

    private int _frame = -1;

    internal GameVitals() { }

    // Read at the point it is asked for, once per frame; a frame without a local player reads as nothing.
    private void Read()
    {
        // Read at most once per frame, however many properties are asked.
        if (_frame == Frame.Count) return;
        _frame = Frame.Count;
        // Everything is zeroed first, so a frame with no player, or a read that throws partway,
        // leaves the rest at zero rather than at the last frame's values.
        _health = _infection = _heartPulse = _heartLevel = 0f;
        _heartRate = 0;
        _alive = _downed = _lowStamina = false;
        _held = PlayerHold.None;

        try
        {
            var local = Players.Local;
            if (local == null || local.WasCollected) return;

            var gui = GuiManager.PlayerLayer?.m_playerStatus;
            // Without the status HUD the heart and stamina warning stay at zero while health is
            // still read.
            if (gui != null && !gui.WasCollected)
            {
                float bpm = gui.m_currentBPM;
                _heartRate = HeartBeat.Shown(gui.m_randomizedBPM, bpm);
                _heartPulse = HeartBeat.Pulse(gui.m_BPMpulseWaveRadians);
                _heartLevel = HeartBeat.Level(bpm, gui.m_BPMMin, gui.m_BPMMax);
                _lowStamina = gui.m_staminaWarningLooping;
            }

            var damage = local.Damage;
            if (damage != null)
            {
                // 50 of 100 health reads 0.5; a zero maximum reads 0 rather than dividing by zero.
                _health = damage.HealthMax > 0f ? Ease.Clamp01(damage.Health / damage.HealthMax) : 0f;
                _infection = Ease.Clamp01(damage.Infection);
            }
            _alive = local.Alive;
            _downed = GameTeammates.IsDowned(local);
            _held = GameTeammates.HoldOf(local);
        }
        catch (Exception e) { Plugin.Error("ui-reading-local-players-health-failed", "Reading the local player's health failed: " + e); }
    }

    // Whether the game last drew the health with the melee buff on.
    [PatchGroup(PatchGroup.Vitals)]
    [HarmonyPatch(typeof(PlayerGuiLayer), nameof(PlayerGuiLayer.UpdateHealth))]
    private static class HealthShown
    {
        private static void Postfix(bool meleeBuffActive) => UIKit.Vitals.MeleeBuff = meleeBuffActive;
    }
}

/// <summary>
/// Ammo, Gear and Speaking come from the quarter-second readings, so they can lag health by up to
/// that long.
/// </summary>
public readonly struct TeammateState
{
    internal TeammateState(SNetwork.SNet_Player player, string name, float health, bool downed, PlayerHold held, bool alive, int slot, float infection, float ammo, bool speaking, TeammateGear gear)
    {
        Gear = gear; Player = player; Name = name; Health = health; Downed = downed; Held = held;
        Alive = alive; Slot = slot; Infection = infection; Ammo = ammo; Speaking = speaking;
    }

    public float Infection { get; }
    public float Ammo { get; }
    public bool Speaking { get; }
    public SNetwork.SNet_Player Player { get; }
    public string Name { get; }
    public float Health { get; }
    public bool Downed { get; }
    public PlayerHold Held { get; }
    public bool Alive { get; }
    public int Slot { get; }
    public TeammateGear Gear { get; }
}

// One item a teammate carries: its picture, its ammo fraction and whether it is unlimited.
public readonly struct TeammateItem
{
    internal TeammateItem(UnityEngine.Sprite icon, float ammo, bool infinite)
    {
        Icon = icon; Ammo = ammo; Infinite = infinite;
    }

    /// <summary>
    /// Ammo below zero means none was read, so an item with no icon, no ammo and not unlimited is
    /// absent.
    /// </summary>
    public bool Present => Icon != null || Ammo >= 0f || Infinite;
    public UnityEngine.Sprite Icon { get; }
    public float Ammo { get; }
    public bool Infinite { get; }
}

// What a teammate carries: the weapons, the tool, the resource pack and its uses, and the consumable and its count.
public readonly struct TeammateGear
{
    internal TeammateGear(TeammateItem primary, TeammateItem special, TeammateItem tool, ResourcePackKind pack, int packUses, UnityEngine.Sprite consumable, int consumables)
    {
        Primary = primary; Special = special; Tool = tool; Pack = pack; PackUses = packUses;
        Consumable = consumable; Consumables = consumables;
    }

    public TeammateItem Primary { get; }
    public TeammateItem Special { get; }
    public TeammateItem Tool { get; }
    public ResourcePackKind Pack { get; }
    public int PackUses { get; }
    public UnityEngine.Sprite Consumable { get; }
    public int Consumables { get; }
}

// The teammates other than the local player: health, infection, hold, ammo, gear and whether they are speaking, read once a frame
// and handed out in slot order.
public sealed class GameTeammates
{
    /// <summary>
    /// Teammates past this many are dropped for the frame.
    /// </summary>
    private const int Max = 8;

    public int Count { get { Read(); return _count; } }

    public TeammateState Get(int index)
    {
        Read();
        if ((uint)index >= (uint)_count) throw new ArgumentOutOfRangeException(nameof(index));
        return _states[index];
    }

    internal static bool IsDowned(Player.PlayerAgent agent) =>
        Players.Motion(agent) == PlayerMotion.Downed;

    // A hold that takes the body: stunned, or grabbed by any of the grabbing enemies.
    internal static PlayerHold HoldOf(Player.PlayerAgent agent) => Players.Motion(agent) switch
    {
        PlayerMotion.Stunned => PlayerHold.Stunned,
        PlayerMotion.GrabbedByTrap or PlayerMotion.GrabbedByTank or PlayerMotion.GrabbedByPouncer => PlayerHold.Grabbed,
        _ => PlayerHold.None,
    };

    // Keyed by the agent rather than by the slot the player stands in.
    private struct Cache
    {
        internal nint Agent;
        internal int Frame;
        internal string Name;
        internal float Ammo;
        internal bool Speaking;
        internal TeammateGear Gear;
    }

    private int CacheOf(nint agent)
    {
        int emptiest = -1;
        for (int i = 0; i < Max; i++)
        {
            if (_cache[i].Agent == agent) return i;
            // A reusable entry is either empty or was seen in neither this frame nor the last.
            if (emptiest < 0 && (_cache[i].Agent == IntPtr.Zero || (_cache[i].Frame != _frame && _cache[i].Frame != _lastFrame))) emptiest = i;
        }
        // When every entry is in use, entry 0 is overwritten.
        emptiest = Math.Max(emptiest, 0);
        // Name null marks the entry as new, so ReadTeammate fills every field on its first use.
        _cache[emptiest] = new Cache { Agent = agent, Frame = _frame, Name = null, Ammo = -1f };
        return emptiest;
    }

    private readonly TeammateState[] _states = new TeammateState[Max];
    private readonly GameTeammates.Cache[] _cache = new GameTeammates.Cache[Max];
    private int _count;
    private int _frame = -1;
    private int _lastFrame = -1;
    private float _nextNames, _nextSlow;

    // The speaker, and whether the names and the slower readings are due this frame.
    private ulong _speaker;
    private bool _namesDue, _slowDue;

    internal GameTeammates() { }

    private void Read()
    {
        if (_frame == Frame.Count) return;
        // The previous frame is kept so an entry seen one frame ago is not taken for another
        // agent.
        _lastFrame = _frame;
        _frame = Frame.Count;
        _count = 0;

        try
        {
            // Names are read again every second; ammo, gear and the speaker four times a second.
            float realNow = Frame.UnscaledTime;
            // Unscaled time keeps these beats running while game time is slowed or paused.
            _namesDue = realNow >= _nextNames;
            if (_namesDue) _nextNames = realNow + 1f;
            _slowDue = realNow >= _nextSlow;
            if (_slowDue)
            {
                _nextSlow = realNow + 0.25f;
                _speaker = Speaker();
            }

            Players.Each(this, (self, info) => self.ReadTeammate(info));

            // Sorted by slot.
            for (int a = 1; a < _count; a++)
                for (int b = a; b > 0 && _states[b].Slot < _states[b - 1].Slot; b--)
                    (_states[b], _states[b - 1]) = (_states[b - 1], _states[b]);
        }
        catch (Exception e) { Plugin.Error("ui-reading-teammates-failed", "Reading the teammates failed: " + e); }
    }

    // A teammate's row: the name and the slower readings come from the cache and are refreshed only when due or when first seen.
    private void ReadTeammate(PlayerInfo info)
    {
        Player.PlayerAgent agent = info.Agent;
        // The local player is never a row.
        if (_count >= Max || info.IsLocal) return;

        int c = CacheOf(agent.Pointer);
        bool firstViewing = _cache[c].Name == null;
        _cache[c].Frame = _frame;
        if (firstViewing || _namesDue) _cache[c].Name = agent.PlayerName ?? "";
        SNetwork.SNet_Player owner = agent.Owner;

        // The loadout and the speaker ride the slow tick rather than every frame.
        if (firstViewing || _slowDue)
        {
            _cache[c].Ammo = AmmoOf(owner);
            _cache[c].Gear = TeammateGearReading.Of(owner);
            // A lookup of 0 means nobody is speaking, so it never matches a teammate.
            _cache[c].Speaking = _speaker != 0 && owner != null && owner.Lookup == _speaker;
        }

        string name = _cache[c].Name ?? "";

        var damage = agent.Damage;
        float health = damage != null && damage.HealthMax > 0f ? Ease.Clamp01(damage.Health / damage.HealthMax) : 0f;
        // Unlike health, a missing damage component reads infection as -1, not 0.
        float infection = damage != null ? Ease.Clamp01(damage.Infection) : -1f;
        _states[_count++] = new TeammateState(agent.Owner, name, health, IsDowned(agent), HoldOf(agent), agent.Alive, info.Slot, infection, _cache[c].Ammo, _cache[c].Speaking, _cache[c].Gear);
    }

    // The player the game's chat manager names as speaking, or 0 when nobody is.
    private static ulong Speaker()
    {
        PlayerChatManager chat = PlayerChatManager.Current;
        SNetwork.SNet_Player owner = chat != null && !chat.WasCollected ? chat.CurrentSNetSpeaker : null;
        return owner != null ? owner.Lookup : 0;
    }

    // A teammate's standard and special ammo together as a fraction; -1 when there is no backpack or no standard ammo to read.
    private static float AmmoOf(SNetwork.SNet_Player owner) =>
        owner != null && PlayerBackpackManager.TryGetBackpack(owner, out var backpack) && backpack != null && backpack.AmmoStorage is { } ammo && ammo.StandardAmmo is { } standard
            ? TeammateAmmo.Rel(standard.AmmoInPack, standard.AmmoMaxCap,
                ammo.SpecialAmmo is { } special ? special.AmmoInPack : 0f, ammo.SpecialAmmo is { } c ? c.AmmoMaxCap : 0f)
            : -1f;
}
