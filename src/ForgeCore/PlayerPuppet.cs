using System;
using System.Collections.Generic;
using CullingSystem;
using UnityEngine;
using Harmony = HarmonyLib.Harmony;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Player;

namespace ForgeCore;

/// <summary>A held player: a level-loaded player the caller drives through native calls.</summary>
public sealed class PlayerPuppet : IDisposable
{
    /// <summary>The mod that holds the puppet.</summary>
    private readonly string _owner;
    private bool _disposed;

    internal PlayerPuppet(PlayerAgent agent, string owner)
    {
        Agent = agent;
        _owner = owner;
        // Captured before anything below changes the body, so Dispose can put the speed back; a
        // player with no animator counts as speed 1.
        _speed = agent.AnimatorBody != null ? agent.AnimatorBody.speed : 1f;
        // The locomotion and sync of a player never move, so they are found once.
        _locomotion = agent.Locomotion;
        _sync = agent.Sync;
        _bot = agent.GetComponent<PlayerAIBot>();
        _body = agent.AnimatorBody;
        // The culler switches a player off when the camera cannot see it.
        _culler = agent.GetComponentInChildren<C_MovingCuller>(true);
        // The culler is made non-hidable and shown for as long as the puppet holds the player.
        // Dispose makes it hidable again but does not hide it.
        if (_culler != null && _culler.Culler != null)
        {
            _culler.Culler.Hidable = false;
            _culler.Culler.Show();
        }

        // The body only keeps skinning when it is on screen: a level player it does
        // not see is left asleep. Keep it for as long as the puppet holds it.
        if (agent.AnimatorBody != null)
        {
            _culling = agent.AnimatorBody.cullingMode;
            agent.AnimatorBody.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        }

        // This is called on the shared player manager rather than on this agent, and Dispose does
        // not undo it.
        PlayerManager.Current.DisableBotAI();

        // The net call that would move this player stops being delivered to it.
        Patches.Ensure("Puppets.MovementHold", typeof(PuppetMovementHook));
        // The native pointers are kept in fields so that Dispose removes exactly what was added,
        // without touching the native objects again.
        _locomotionPointer = _locomotion.Pointer;
        PuppetMovementHook.Held.Add(_locomotionPointer);
        _pointer = agent.Pointer;
        Puppets.HeldPlayers.Add(_pointer);

        // A player still in the elevator state is put into Stand before it is driven.
        if (_locomotion.m_currentStateEnum == PlayerLocomotion.PLOC_State.InElevator)
        {
            _locomotion.ChangeState(PlayerLocomotion.PLOC_State.Stand, false);
        }
    }

    /// <summary>The level player this drives.</summary>
    public PlayerAgent Agent { get; }

    /// <summary>Whether its native body is still held.</summary>
    public bool Held => !_disposed && !NativeObjects.Gone(Agent);

    private readonly float _speed;

    /// <summary>Its animation rate: 0 holds it still, 1 is normal, more is faster.</summary>
    public float Rate
    {
        // Write-only. It is ignored once the player is no longer held, and Dispose restores the
        // speed captured at construction. SettleWhilePaused acts only when this is exactly 0.
        set
        {
            if (Held && Agent.AnimatorBody != null)
            {
                Agent.AnimatorBody.speed = value;
            }
        }
    }

    private readonly CullingSystem.C_MovingCuller _culler;
    private readonly AnimatorCullingMode _culling;
    private readonly PlayerAIBot _bot;
    private readonly PlayerLocomotion _locomotion;
    private readonly PlayerSync _sync;
    private readonly Animator _body;
    private readonly nint _pointer;
    private readonly nint _locomotionPointer;

    /// <summary>
    /// _hasWielded tells "never chosen" apart from a slot that is the enum's default value.
    /// _nextWield starts at 0, so the first check in Drive runs at once.
    /// </summary>
    private InventorySlot _wielded;
    private bool _hasWielded;
    private float _nextWield;

    /// <summary>Chooses what the player is holding.</summary>
    public void Wield(InventorySlot slot)
    {
        if (!Held)
        {
            return;
        }

        // The choice is recorded before it is sent, so Drive can keep re-requesting it.
        _wielded = slot;
        _hasWielded = true;
        _sync.WantsToWieldSlot(slot, false);
    }

    private const int BodyMoveLayer = 1;

    /// <summary>The state a player lies down in.</summary>
    public const int LyingState = 83611764;

    /// <summary>
    /// _wantedState is the state the show wants, which can differ from the locomotion's current state.
    /// _heldItem, while set, takes priority over the wielded slot.
    /// </summary>
    private float _keepAt;
    private ItemEquippable _heldItem;
    private PlayerLocomotion.PLOC_State _wantedState;

    /// <summary>Drives the player where the show wants it.</summary>
    /// <param name="position">The feet, in world space.</param>
    /// <param name="lookDirection">Where it faces; ignored when too small to aim in.</param>
    /// <param name="forward">Its running motion: a whole clip one way or the other, either sign.</param>
    /// <param name="right">The sideways part of that motion, signed the same way.</param>
    /// <param name="crouch">How far it is stooped, 0 to 1.</param>
    public void Drive(Vector3 position, Vector3 lookDirection, float forward, float right, float crouch)
    {
        if (!Held)
        {
            return;
        }

        // Every step the driver did not take is one the player's bot would.
        _bot?.SetEnabled(false);

        // Holding what was chosen is watched, not done once: equipping puts the
        // item away on its own, and a player that puts its torch down while the
        // show still wants it lit looks wrong for the rest of the scene.
        if (_hasWielded && _heldItem == null && _wantedState == PlayerLocomotion.PLOC_State.Stand
            && Frame.UnscaledTime >= _nextWield && Agent.Inventory != null)
        {
            // Checked at most every 0.5 s of unscaled time, so a paused or slowed game still
            // re-checks.
            _nextWield = Frame.UnscaledTime + 0.5f;
            if (!HoldsWielded())
            {
                _sync.WantsToWieldSlot(_wielded, false);
            }
        }

        // While standing, the animator's own root motion is turned off and the
        // animator kept on, so only the driven position moves the body.
        if (_body != null && _wantedState == PlayerLocomotion.PLOC_State.Stand)
        {
            _body.applyRootMotion = false;
            _body.enabled = true;
        }

        _locomotion.SyncedSetPosition(position);
        // A squared length of 1e-6 means a direction shorter than 0.001 is ignored. The last
        // facing then stays.
        if (Vec.SqrLength(lookDirection) > 1e-6f)
        {
            // Only yaw goes to the body. The full direction, pitch included, goes to the aim
            // below.
            _locomotion.SyncedSetRotation(Quaternion.LookRotation(new Vector3(lookDirection.x, 0f, lookDirection.z)));
            if (_wantedState == PlayerLocomotion.PLOC_State.Stand)
            {
                // The data is read, changed and assigned back whole, so the change holds even if
                // the getter hands out a copy.
                var data = _sync.m_locomotionData;
                data.LookDir.Value = lookDirection.normalized;
                _sync.m_locomotionData = data;
                _locomotion.UpdateLookDirAimSync(false);
            }
        }

        _locomotion.UpdateFullBodyAnimValue(forward, right);
        _locomotion.SetCrouch(crouch);
        // Keep runs after the motion values are set, so a re-entered state starts from this
        // frame's position.
        Keep();

        if (_wantedState == PlayerLocomotion.PLOC_State.Sleeping && _body != null)
        {
            // The lying loop is a clip, but the state the game brings the player up
            // in would otherwise end it a frame later and stand the body up again.
            if (_body.GetCurrentAnimatorStateInfo(BodyMoveLayer).shortNameHash != LyingState)
            {
                LieDown();
            }
        }
    }

    /// <summary>How many times the lying state has been entered again.</summary>
    public int Reentered { get; private set; }

    /// <summary>
    /// True unless the wrong slot is wielded or the backpack proves another item is in hand. Any
    /// link that cannot be looked up counts as holding, so Drive only re-requests on a proven
    /// mismatch.
    /// </summary>
    private bool HoldsWielded()
    {
        var inventory = Agent.Inventory;
        if (inventory.WieldedSlot != _wielded)
        {
            return false;
        }

        var item = inventory.WieldedItem;
        return Agent.Owner == null
            || !PlayerBackpackManager.TryGetBackpack(Agent.Owner, out var backpack) || backpack == null
            || !backpack.TryGetBackpackItem(_wielded, out var wanted)
            || wanted?.Instance == null
            || (item != null && item.Pointer == wanted.Instance.Pointer);
    }

    /// <summary>Puts the body into the lying clip while the player is held lying.</summary>
    public void LieDown()
    {
        if (!Held || _wantedState != PlayerLocomotion.PLOC_State.Sleeping || _body == null)
        {
            return;
        }

        // A normalized time of 1 enters the lying state at the end of its clip.
        _body.Play(LyingState, BodyMoveLayer, 1f);
        SettleWhilePaused();
    }

    /// <summary>Holds the player down: re-entered whenever the game brings it up.</summary>
    /// <remarks>
    ///   The game brings a player up from the lying state on its own, so holding it
    ///   still means re-entering the state until the show releases it.
    /// </remarks>
    private void Keep()
    {
        // Returns when the show is not holding it lying, when the locomotion is already lying, or
        // within 0.5 s of the last re-entry.
        if (_wantedState != PlayerLocomotion.PLOC_State.Sleeping || _locomotion.m_currentStateEnum == _wantedState
            || Frame.UnscaledTime < _keepAt)
        {
            return;
        }

        // Set before the try, so a ChangeState that throws is retried only after 0.5 s. Failed
        // attempts count too.
        _keepAt = Frame.UnscaledTime + 0.5f;
        Reentered++;
        try
        {
            _locomotion.ChangeState(_wantedState, false);
            LieDown();
            _bot?.SetEnabled(false);
        }
        catch (Exception error)
        {
            Log.For(_owner).ErrorOnce(
                "core-puppet-player-could-not-enter-again",
                "A puppet player could not enter " + _wantedState + " again: " + error);
        }
    }

    /// <summary>Whether the player is in the middle of equipping something.</summary>
    public bool IsEquipping
    {
        get
        {
            if (!Held)
            {
                return false;
            }

            // TryCast gives null for an inventory that is not the synced kind, which reads as not
            // equipping.
            var synced = Agent.Inventory?.TryCast<PlayerInventorySynced>();
            return synced != null && synced.IsEquiping;
        }
    }

    /// <summary>Ends an equip that is still going on.</summary>
    public void FinishEquip()
    {
        if (!Held)
        {
            return;
        }

        try
        {
            var synced = Agent.Inventory?.TryCast<PlayerInventorySynced>();
            if (synced != null && synced.IsEquiping)
            {
                synced.FinishOngoingAction();
            }
        }
        catch (Exception error)
        {
            Log.For(_owner).ErrorOnce(
                "core-puppet-player-could-not-finish-equip",
                "A puppet player's equip could not be finished: " + error);
        }
    }

    /// <summary>Puts an item in the player's hands; none goes back to what was wielded.</summary>
    public bool HoldItem(ItemEquippable item)
    {
        if (!Held)
        {
            return false;
        }

        // A null item drops any held item and asks for the chosen slot again. It returns true even
        // when no slot was ever chosen.
        if (item == null)
        {
            if (_heldItem == null)
            {
                return true;
            }

            _heldItem = null;
            if (_hasWielded)
            {
                _sync.WantsToWieldSlot(_wielded, false);
            }
            return true;
        }

        try
        {
            Agent.Inventory.SyncWieldItem(item);
            // Set only after SyncWieldItem returns, so a throwing call leaves Drive still
            // re-wielding the slot.
            _heldItem = item;
            return true;
        }
        catch (Exception error)
        {
            Log.For(_owner).ErrorOnce(
                "core-puppet-player-could-not-play",
                "A puppet player could not hold " + item.name + ": " + error);
            return false;
        }
    }

    /// <summary>Turns the player's flashlight on or off.</summary>
    public void Flashlight(bool on)
    {
        // Nothing is sent when the flashlight is already in the wanted state.
        if (!Held || Agent.Inventory == null || Agent.Inventory.FlashlightEnabled == on)
        {
            return;
        }

        try
        {
            Agent.Inventory.SetFlashlightEnabled(on, true, false);
        }
        catch (Exception error)
        {
            Log.For(_owner).ErrorOnce(
                "core-puppet-players-flashlight",
                "A puppet player's flashlight could not be set: " + error);
        }
    }

    /// <summary>Plays one of the game's generic interaction animations.</summary>
    public void Interact(pGenericInteractAnimation.TypeEnum type)
    {
        if (!Held)
        {
            return;
        }

        try
        {
            Agent.Inventory.SyncGenericInteract(type);
        }
        catch (Exception error)
        {
            Log.For(_owner).ErrorOnce(
                "core-puppet-player-could-not-play",
                "A puppet player could not play " + type + ": " + error);
        }
    }

    /// <summary>Swings the melee weapon the player holds, charged first if asked.</summary>
    public bool MeleeSwing(bool charged)
    {
        if (!Held)
        {
            return false;
        }

        try
        {
            var melee = Agent.Inventory?.WieldedItem?.TryCast<global::Gear.MeleeWeaponThirdPerson>();
            if (melee == null)
            {
                return false;
            }

            if (charged)
            {
                // A charged swing sends aim and then fire in the same call, with no time between
                // them.
                melee.ReceiveClassItemSync(new PlayerInventoryBase.pSimpleItemSyncData { inAimMode = true });
            }
            melee.ReceiveClassItemSync(new PlayerInventoryBase.pSimpleItemSyncData { inFireMode = true });
            return true;
        }
        catch (Exception error)
        {
            Log.For(_owner).ErrorOnce(
                "core-puppet-player-could-not-swing-melee",
                "A puppet player could not swing its melee weapon: " + error);
            return false;
        }
    }

    /// <summary>Starts charging the melee weapon the player holds.</summary>
    public void MeleeCharge()
    {
        if (!Held)
        {
            return;
        }

        try
        {
            // Does nothing when nothing is wielded or the wielded item is not a third-person melee
            // weapon.
            Agent.Inventory?.WieldedItem?.TryCast<global::Gear.MeleeWeaponThirdPerson>()
                ?.ReceiveClassItemSync(new PlayerInventoryBase.pSimpleItemSyncData { inAimMode = true });
        }
        catch (Exception error)
        {
            Log.For(_owner).ErrorOnce(
                "core-puppet-player-could-not-charge-melee",
                "A puppet player could not charge its melee weapon: " + error);
        }
    }

    /// <summary>Has the player say a voice line.</summary>
    public void Say(uint eventId, uint seed, uint inDialog, uint startDialog, uint subtitle)
    {
        if (!Held || Agent.Voice == null)
        {
            return;
        }

        try
        {
            Agent.Voice.SayLine(eventId, seed, inDialog, startDialog, subtitle);
        }
        catch (Exception error)
        {
            Log.For(_owner).ErrorOnce(
                "core-puppet-player-could-not-say-line",
                "A puppet player could not say a line: " + error);
        }
    }

    /// <summary>Plays a step of a throw.</summary>
    public void Throw(pPlayerThrowStatus.StatusEnum status)
    {
        if (!Held)
        {
            return;
        }

        try
        {
            Agent.Inventory.SyncThrowState(status);
        }
        catch (Exception error)
        {
            Log.For(_owner).ErrorOnce(
                "core-puppet-player-could-not-play-throw",
                "A puppet player could not play a throw: " + error);
        }
    }

    /// <summary>Plays the held weapon's muzzle flash.</summary>
    /// <param name="muzzle">Where the muzzle is, or the player's position where there is none.</param>
    public bool MuzzleFlash(out Vector3 muzzle)
    {
        // Assigned first, because every return path must set the out value.
        muzzle = NativeObjects.Gone(Agent) ? Vector3.zero : Agent.Position;
        if (!Held)
        {
            return false;
        }

        try
        {
            // Inventory is not null-checked here, and a failure lands in the catch below.
            var weapon = Agent.Inventory.WieldedItem?.TryCast<Weapon>();
            if (weapon == null || weapon.m_muzzleFlash == null)
            {
                return false;
            }

            weapon.m_muzzleFlash.Play();
            if (weapon.MuzzleAlign != null)
            {
                muzzle = weapon.MuzzleAlign.position;
            }
            return true;
        }
        catch (Exception error)
        {
            Log.For(_owner).ErrorOnce(
                "core-puppet-players-muzzle-flash",
                "A puppet player's muzzle flash could not play: " + error);
            return false;
        }
    }

    /// <summary>How far, across the ground, a ladder may be from a player that climbs it.</summary>
    private const float LadderReach = 6f;
    private static LG_Ladder[] _ladders;

    /// <summary>Puts the player into a locomotion state.</summary>
    public void State(PlayerLocomotion.PLOC_State state)
    {
        // Re-entering the state already held does nothing; State with the same value is a no-op.
        if (!Held || state == _wantedState)
        {
            return;
        }

        // Read before _wantedState is overwritten on the next line.
        var wasLying = _wantedState == PlayerLocomotion.PLOC_State.Sleeping;
        // Set before the try, so a state that fails to enter is still recorded as the held one.
        _wantedState = state;
        try
        {
            if (state == PlayerLocomotion.PLOC_State.CourierClimbLadderFly)
            {
                // Nothing names the ladder a state is climbing, so the nearest one to
                // where the player stands is the only thing there is to enter.
                var ladder = NearestLadder(Agent.Position);
                if (ladder != null)
                {
                    _sync.IncomingClimbLadder(new pPlayerClimbLadder { LadderID = ladder.SyncID });
                }
                else
                {
                    Log.For(_owner).ErrorOnce(
                        "A puppet player could not climb: the level has no ladder within "
                        + LadderReach + " m of it.");
                    // Reset so that a later request for the climb is not skipped as the state
                    // already held.
                    _wantedState = PlayerLocomotion.PLOC_State.Stand;
                    return;
                }
            }
            else
            {
                _locomotion.ChangeState(state, false);
            }
            _bot?.SetEnabled(false);

            // Coming up from lying, what was wielded is wielded again.
            if (wasLying && _hasWielded)
            {
                _sync.WantsToWieldSlot(_wielded, false);
            }

            // A body held at speed 0 is still moved into the new posture.
            SettleWhilePaused();
        }
        catch (Exception error)
        {
            Log.For(_owner).ErrorOnce(
                "core-puppet-player-could-not-enter",
                "A puppet player could not enter " + state + ": " + error);
        }
    }

    /// <summary>The level's own ladders, walked once and kept.</summary>
    private static LG_Ladder[] LevelLadders()
    {
        // Null before the first call and after ForgetLadders, so the next lookup walks the level
        // again.
        if (_ladders == null)
        {
            // Removing before adding keeps one handler, however many times the cache is refilled.
            GameEvents.LevelEnded -= ForgetLadders;
            GameEvents.LevelEnded += ForgetLadders;

            var found = new List<LG_Ladder>();
            foreach (var ladder in UnityEngine.Object.FindObjectsOfType<LG_Ladder>())
            {
                // Ladders only enemies can climb are left out.
                if (ladder != null && !ladder.m_enemyClimbingOnly)
                {
                    found.Add(ladder);
                }
            }
            _ladders = found.ToArray();
        }
        return _ladders;
    }

    private static void ForgetLadders()
    {
        _ladders = null;
    }

    /// <summary>The ladder nearest a point, by where the show put the player.</summary>
    private static LG_Ladder NearestLadder(Vector3 at)
    {
        LG_Ladder best = null;
        // The comparison is strict, so a ladder exactly 6 m away is not taken. On a tie, the first
        // one found stays.
        float limit = LadderReach * LadderReach;
        foreach (var ladder in LevelLadders())
        {
            // A destroyed ladder clears the cache for the next call. This loop keeps walking the
            // array it already has.
            if (NativeObjects.Gone(ladder))
            {
                ForgetLadders();
                continue;
            }

            var offset = ladder.transform.position - at;
            // Only the distance across the ground counts.
            offset.y = 0f;
            if (Vec.SqrLength(offset) < limit)
            {
                limit = Vec.SqrLength(offset);
                best = ladder;
            }
        }
        return best;
    }

    /// <summary>Moves a body held at speed 0 on, so a new posture shows on it.</summary>
    private void SettleWhilePaused()
    {
        var body = Agent.AnimatorBody;
        if (body == null || body.speed != 0f)
        {
            return;
        }

        // One animator update of 3 s at speed 1 lets any transition shorter than that finish, e.g.
        // a 0.25 s blend into lying. Speed then goes back to 0.
        body.speed = 1f;
        body.Update(3f);
        body.speed = 0f;
    }

    /// <summary>
    /// Body settings are restored only while the native player still exists. The hold sets are
    /// always cleared, and removing twice is harmless.
    /// </summary>
    public void Dispose()
    {
        // What the puppet changed on the body is put back.
        if (Held && Agent.AnimatorBody != null)
        {
            Agent.AnimatorBody.speed = _speed;
            Agent.AnimatorBody.cullingMode = _culling;
        }
        if (Held && _culler != null && _culler.Culler != null)
        {
            _culler.Culler.Hidable = true;
        }

        PuppetMovementHook.Held.Remove(_locomotionPointer);
        Puppets.HeldPlayers.Remove(_pointer);
        // Set last, because Held is read above and must still be true there.
        _disposed = true;
    }
}

/// <summary>Stops the synced movement updates for held players.</summary>
[HarmonyLib.HarmonyPatch(typeof(PlayerLocomotion), "UpdateMovementFromSync")]
internal static class PuppetMovementHook
{
    /// <summary>
    /// Keyed by the locomotion's native pointer, not by the managed wrapper.
    /// </summary>
    internal static readonly HashSet<nint> Held = new();

    /// <summary>
    /// Returning false skips the game's synced movement update for that player. An empty set skips
    /// the lookup.
    /// </summary>
    private static bool Prefix(PlayerLocomotion __instance)
        => Held.Count == 0 || !Held.Contains(__instance.Pointer);
}

/// <summary>Stops the attacks of held enemies.</summary>
[HarmonyLib.HarmonyPatch]
internal static class PuppetAttackHook
{
    /// <summary>
    /// Keyed by the native pointer of the ability's owning enemy.
    /// </summary>
    internal static readonly HashSet<nint> Held = new();

    private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        // The method and type names must match the game's own spelling exactly, or Harmony finds
        // no target.
        yield return HarmonyLib.AccessTools.Method(typeof(EAB_ProjectileShooter), "FireBurst");
        yield return HarmonyLib.AccessTools.Method(typeof(EAB_MovingEnemeyTentacle), "Attack", new[] { typeof(Agents.Agent) });
        yield return HarmonyLib.AccessTools.Method(typeof(EAB_MovingEnemeyTentacle), "Attack", new[] { typeof(UnityEngine.Vector3) });
        yield return HarmonyLib.AccessTools.Method(typeof(EAB_MovingEnemyTentacleMultiple), "Attack", new[] { typeof(int), typeof(Agents.Agent), typeof(int) });
        yield return HarmonyLib.AccessTools.Method(typeof(EAB_MovingEnemyTentacleMultiple), "Attack", new[] { typeof(int), typeof(UnityEngine.Vector3), typeof(int) });
    }

    /// <summary>
    /// All five targets are bound here as EnemyAbility, so only members of that base type are read.
    /// </summary>
    private static bool Prefix(EnemyAbility __instance)
    {
        if (Held.Count == 0)
        {
            return true;
        }

        var owner = __instance.m_owner;
        // An ability with no owner is let through.
        return owner is null || !Held.Contains(owner.Pointer);
    }
}
