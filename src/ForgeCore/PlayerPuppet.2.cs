namespace ForgeCore;

using Agents;
using Enemies;
using Gear;
using HarmonyLib;
using Player;
using UnityEngine;

/// <summary>A player held and driven by a mod.</summary>
public sealed class PlayerPuppet : IDisposable
{
    private readonly string _owner;

    private bool _disposed;

    /// <summary>Takes hold of a player.</summary>
    internal PlayerPuppet(PlayerAgent agent, string owner)
    {
        Agent = agent;
        _owner = owner;
        // The animator speed is captured before anything else changes it, so Dispose can put back
        // the speed the player had when taken.
        _speed = agent.AnimatorBody != null ? agent.AnimatorBody.speed : 1f;
        _locomotion = agent.Locomotion;
        _sync = agent.Sync;
        _bot = agent.GetComponent<PlayerAIBot>();

        _body = agent.AnimatorBody;
        _culler = agent.GetComponentInChildren<CullingSystem.C_MovingCuller>(true);
        if (_culler != null && _culler.Culler != null)
        {
            // Not hidable and shown at once, so the held body stays visible while out of the local
            // camera's view.
            _culler.Culler.Hidable = false;
            _culler.Culler.Show();
        }

        if (agent.AnimatorBody != null)
        {
            _culling = agent.AnimatorBody.cullingMode;
            // The old culling mode is kept for Dispose; AlwaysAnimate keeps poses running while
            // the body is off screen.
            agent.AnimatorBody.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        }

        // Bots are turned off for all players, not just this one.
        PlayerManager.Current.DisableBotAI();

        // The movement patch is installed before the pointer is added, so Held is never filled
        // without the hook that reads it.
        Patches.Ensure("Puppets.MovementHold", typeof(PuppetMovementHook));
        // The pointer is cached so Dispose can remove the same key even when the native object is
        // gone.
        _locomotionPointer = _locomotion.Pointer;
        PuppetMovementHook.Held.Add(_locomotionPointer);

        _pointer = agent.Pointer;
        Puppets.HeldPlayers.Add(_pointer);

        // A player still in the elevator state is moved to Standard so Drive can place it.
        if (_locomotion.m_currentStateEnum == PlayerLocomotion.PLOC_State.InElevator)
            _locomotion.ChangeState(PlayerLocomotion.PLOC_State.Standard, false);
    }

    /// <summary>The held player.</summary>
    public PlayerAgent Agent { get; }

    /// <summary>True while the player is the puppet's, and still alive.</summary>
    public bool Held => !_disposed && !NativeObjects.Gone(Agent);

    /// <summary>Sets the speed of the player's body animator.</summary>
    public float Rate
    {
        set
        {
            if (Held && Agent.AnimatorBody != null) Agent.AnimatorBody.speed = value;
        }
    }

    /// <summary>Moves, turns and animates the player.</summary>
    public void Drive(Vector3 position, Vector3 lookDirection, float forward, float right, float crouch)
    {
        if (!Held) return;

        // Called every drive, since vanilla may enable the bot again.
        _bot?.SetEnabled(false);

        // Puts the wielded slot back in hand, at most twice a second, while no other item is held.
        if (_hasWielded && _heldItem == null && _wantedState == PlayerLocomotion.PLOC_State.Standard
            && Frame.UnscaledTime >= _nextWield && Agent.Inventory != null)
        {
            // The next try is set before the check, so a failing wield is retried no more than
            // every 0.5 s.
            _nextWield = Frame.UnscaledTime + 0.5f;
            if (!HoldsWielded()) _sync.WantsToWieldSlot(_wielded, equip: false);
        }

        // The puppet moves the root itself, not the animator's root motion.
        if (_body != null && _wantedState == PlayerLocomotion.PLOC_State.Standard)
        {
            // Only in Standard; climbing and lying poses are left to the animator as vanilla sets
            // it up.
            _body.applyRootMotion = false;
            _body.enabled = true;
        }

        _locomotion.SyncedSetPosition(position);
        // A zero look direction would make LookRotation meaningless, so the facing is then kept as
        // it was.
        if ((lookDirection - Vector3.zero).sqrMagnitude > 1e-6f)
        {
            // Only the flattened direction turns the body, so looking up or down never tilts it.
            _locomotion.SyncedSetRotation(Quaternion.LookRotation(new Vector3(lookDirection.x, 0f, lookDirection.z)));
            if (_wantedState == PlayerLocomotion.PLOC_State.Standard)
            {
                // The locomotion data is read, changed and written back whole, because it is a
                // copied value.
                var look = _sync.m_locomotionData;
                look.LookDir.Value = lookDirection.normalized;
                _sync.m_locomotionData = look;
                _locomotion.UpdateLookDirAimSync(false);
            }
        }

        _locomotion.UpdateFullBodyAnimValue(forward, right);
        _locomotion.SetCrouch(crouch);
        // Keep runs after the movement calls so a state vanilla dropped during them is restored in
        // the same frame.
        Keep();

        // The lying pose is played again whenever layer 1 has left it.
        if (_wantedState == PlayerLocomotion.PLOC_State.Lying && _body != null
            && _body.GetCurrentAnimatorStateInfo(1).shortNameHash != LyingState)
            LieDown();
    }

    /// <summary>The lying animator state, in the player animator's body layer.</summary>
    public const int LyingState = 83611764;

    /// <summary>Plays the lying pose on the player's body animator while the puppet is held lying.</summary>
    public void LieDown()
    {
        if (!Held || _wantedState != PlayerLocomotion.PLOC_State.Lying || _body == null) return;
        // Starts at normalized time 1, the end of the clip, so the body is at once fully lying.
        _body.Play(LyingState, BodyMoveLayer, 1f);
        SettleWhilePaused();
    }

    /// <summary>
    ///   Puts a lying player back into its state when vanilla has left it, at most twice a second.
    /// </summary>
    private void Keep()
    {
        // Only a held Lying state is kept, and only when vanilla has left it.
        if (_wantedState != PlayerLocomotion.PLOC_State.Lying || _locomotion.m_currentStateEnum == _wantedState
            || Frame.UnscaledTime < _keepAt) return;
        // Throttled to twice a second so a state that keeps failing does not spam ChangeState.
        _keepAt = Frame.UnscaledTime + 0.5f;
        Reentered++;

        try
        {
            _locomotion.ChangeState(_wantedState, false);
            LieDown();
            _bot?.SetEnabled(false);
        }
        catch (Exception ex)
        {
            // ErrorOnce keeps a failure that recurs every half second from flooding the log.
            Log.For(_owner).ErrorOnce("core-puppet-player-could-not-enter-again", "A puppet player could not enter " + _wantedState + " again: " + ex);
        }
    }

    /// <summary>How often the player was put back into its held state.</summary>
    public int Reentered { get; private set; }

    /// <summary>True when the one wielded is the weapon of <see cref="Wield"/>'s slot.</summary>
    private bool HoldsWielded()
    {
        var inventory = Agent.Inventory;
        // A different slot in hand always means the wielded slot must be wielded again.
        if (inventory.WieldedSlot != _wielded) return false;

        var item = inventory.WieldedItem;
        // Where the backpack item cannot be looked up, the slot match alone counts as held, so
        // Drive stops re-wielding.
        return !Agent.Owner || !PlayerBackpackManager.TryGetBackpack(Agent.Owner, out var backpack) || backpack == null
            || !backpack.TryGetBackpackItem(_wielded, out var owned) || owned?.Instance == null
            || (item != null && item.Pointer == owned.Instance.Pointer);
    }

    /// <summary>Wields an inventory slot, and keeps it wielded while the puppet is driven.</summary>
    public void Wield(InventorySlot slot)
    {
        if (!Held) return;
        _wielded = slot;
        _hasWielded = true;
        _sync.WantsToWieldSlot(slot, equip: false);
    }

    /// <summary>True while the player is in the middle of an equip.</summary>
    public bool IsEquipping
        => Held && Agent.Inventory is { } inventory && inventory.TryCast<PlayerInventorySynced>() is { } synced && synced.IsEquiping;

    /// <summary>Finishes an equip already under way.</summary>
    public void FinishEquip()
    {
        if (!Held) return;
        try
        {
            if (Agent.Inventory?.TryCast<PlayerInventorySynced>() is { IsEquiping: true } synced)
                synced.FinishOngoingAction();
        }
        catch (Exception ex)
        {
            Log.For(_owner).ErrorOnce("core-puppet-player-could-not-finish-equip",
                "A puppet player's equip could not be finished: " + ex);
        }
    }

    /// <summary>
    ///   Puts an item in the puppet's hand, or with <c>null</c> goes back to the wielded slot.
    /// </summary>
    public bool HoldItem(ItemEquippable? item)
    {
        if (!Held) return false;

        if (item == null)
        {
            // Releasing with nothing held changes nothing, and reports success.
            if (_heldItem == null) return true;
            _heldItem = null;
            // Without a wielded slot the hand is left as it is.
            if (_hasWielded) _sync.WantsToWieldSlot(_wielded, equip: false);
            return true;
        }

        try
        {
            Agent.Inventory.SyncWieldItem(item);
            // Set only after SyncWieldItem returned, so a failed hold leaves the old item in
            // place.
            _heldItem = item;
            return true;
        }
        catch (Exception ex)
        {
            Log.For(_owner).ErrorOnce("core-puppet-player-could-not-play",
                "A puppet player could not hold " + item.name + ": " + ex);
            return false;
        }
    }

    /// <summary>Switches the player's flashlight.</summary>
    public void Flashlight(bool on)
    {
        if (!Held || Agent.Inventory == null || Agent.Inventory.FlashlightEnabled == on) return;
        try
        {
            Agent.Inventory.SetFlashlightEnabled(on, true, false);
        }
        catch (Exception ex)
        {
            Log.For(_owner).ErrorOnce("core-puppet-players-flashlight",
                "A puppet player's flashlight could not be set: " + ex);
        }
    }

    /// <summary>Plays a vanilla interact gesture on the player's model.</summary>
    public void Interact(pGenericInteractAnimation.TypeEnum type)
    {
        if (!Held) return;
        try
        {
            Agent.Inventory.SyncGenericInteract(type);
        }
        catch (Exception ex)
        {
            Log.For(_owner).ErrorOnce("core-puppet-player-could-not-play",
                "A puppet player could not play " + type + ": " + ex);
        }
    }

    /// <summary>
    ///   Swings the puppet's wielded melee weapon, a charged swing first in the aim pose.
    /// </summary>
    /// <returns>False when the puppet is not holding a melee weapon.</returns>
    public bool MeleeSwing(bool charged)
    {
        if (!Held) return false;
        try
        {
            var melee = Agent.Inventory?.WieldedItem?.TryCast<MeleeWeaponThirdPerson>();
            if (melee == null) return false;
            // A charged swing first raises the aim pose, then fires from it.
            if (charged) melee.ReceiveClassItemSync(new PlayerInventoryBase.pSimpleItemSyncData { inAimMode = true });
            melee.ReceiveClassItemSync(new PlayerInventoryBase.pSimpleItemSyncData { inFireMode = true });
            return true;
        }
        catch (Exception ex)
        {
            Log.For(_owner).ErrorOnce("core-puppet-player-could-not-swing-melee",
                "A puppet player could not swing its melee weapon: " + ex);
            return false;
        }
    }

    /// <summary>Raises the puppet's melee weapon into the charged pose, without the swing of <see cref="MeleeSwing"/>.</summary>
    public void MeleeCharge()
    {
        if (!Held) return;
        try
        {
            Agent.Inventory?.WieldedItem?.TryCast<MeleeWeaponThirdPerson>()
                ?.ReceiveClassItemSync(new PlayerInventoryBase.pSimpleItemSyncData { inAimMode = true });
        }
        catch (Exception ex)
        {
            Log.For(_owner).ErrorOnce("core-puppet-player-could-not-charge-melee",
                "A puppet player could not charge its melee weapon: " + ex);
        }
    }

    /// <summary>Says a line with the puppet player's voice.</summary>
    public void Say(uint eventId, uint seed, uint inDialog, uint startDialog, uint subtitle)
    {
        if (!Held || Agent.Voice == null) return;
        try
        {
            Agent.Voice.SayLine(eventId, seed, inDialog, startDialog, subtitle);
        }
        catch (Exception ex)
        {
            Log.For(_owner).ErrorOnce("core-puppet-player-could-not-say-line",
                "A puppet player could not say a line: " + ex);
        }
    }

    /// <summary>Plays a throw state on the puppet's model through vanilla's <c>SyncThrowState</c>.</summary>
    public void Throw(pPlayerThrowStatus.StatusEnum status)
    {
        if (!Held) return;
        try
        {
            Agent.Inventory.SyncThrowState(status);
        }
        catch (Exception ex)
        {
            Log.For(_owner).ErrorOnce("core-puppet-player-could-not-play-throw",
                "A puppet player could not play a throw: " + ex);
        }
    }

    /// <summary>
    ///   Fires the muzzle flash of the puppet's wielded gun.
    /// </summary>
    /// <returns>False when there is nothing to flash: no gun, or one without a muzzle effect.</returns>
    public bool MuzzleFlash(out Vector3 muzzle)
    {
        // Set before the held check so the out value always holds a position, the player's while it
        // exists, even when false is returned.
        muzzle = NativeObjects.Gone(Agent) ? Vector3.zero : Agent.Position;
        if (!Held) return false;

        try
        {
            var weapon = Agent.Inventory.WieldedItem?.TryCast<Weapon>();
            if (weapon == null || weapon.m_muzzleFlash == null) return false;

            weapon.m_muzzleFlash.Play();
            if (weapon.MuzzleAlign != null) muzzle = weapon.MuzzleAlign.position;
            return true;
        }
        catch (Exception ex)
        {
            Log.For(_owner).ErrorOnce("core-puppet-players-muzzle-flash",
                "A puppet player's muzzle flash could not play: " + ex);
            return false;
        }
    }

    /// <summary>
    ///   Steps a paused body animator forward once, so the pose it was given is applied.
    /// </summary>
    private void SettleWhilePaused()
    {
        var body = Agent.AnimatorBody;
        // Only a paused animator is stepped; a running one applies the pose on its own.
        if (body == null || body.speed != 0f) return;
        body.speed = 1f;
        // A step of 3 s is taken so the new state is fully reached before the animator is paused
        // again.
        body.Update(3f);
        body.speed = 0f;
    }

    private float _keepAt;

    /// <summary>The state the puppet was put into through <see cref="State"/>.</summary>
    private PlayerLocomotion.PLOC_State _wantedState;

    /// <summary>How far, across the floor, a ladder may be from the player to be climbed.</summary>
    private const float LadderReach = 6f;

    private static LG_Ladder[]? _ladders;

    private static LG_Ladder? NearestLadder(Vector3 at)
    {
        LG_Ladder? nearest = null;
        // Distances are compared squared, so reach 6 means at most 36.
        var best = LadderReach * LadderReach;
        foreach (var ladder in LevelLadders())
        {
            // One destroyed ladder drops the cached list, so the next search finds the level's
            // ladders anew.
            if (NativeObjects.Gone(ladder)) { _ladders = null; continue; }   // the list is built anew next time

            var offset = ladder.transform.position - at;
            // Height is ignored, so a ladder above or below within 6 m across the floor still
            // counts.
            offset.y = 0f;
            if (offset.sqrMagnitude >= best) continue;
            best = offset.sqrMagnitude;
            nearest = ladder;
        }
        return nearest;
    }

    private static LG_Ladder[] LevelLadders()
    {
        if (_ladders != null) return _ladders;

        // Removed before added so repeated builds never subscribe ForgetLadders twice.
        GameEvents.LevelEnded -= ForgetLadders;
        GameEvents.LevelEnded += ForgetLadders;          // the list belongs to one level

        var found = new System.Collections.Generic.List<LG_Ladder>();
        foreach (var ladder in UnityEngine.Object.FindObjectsOfType<LG_Ladder>())
            if (ladder != null && !ladder.m_enemyClimbingOnly) found.Add(ladder);
        return _ladders = found.ToArray();
    }

    private static void ForgetLadders() => _ladders = null;

    /// <summary>Puts the player into a locomotion state; climbing takes the nearest ladder within reach.</summary>
    public void State(PlayerLocomotion.PLOC_State state)
    {
        if (!Held || state == _wantedState) return;
        // Read before _wantedState changes, so leaving Lying can re-wield the slot put away on lying
        // down.
        var wasLying = _wantedState == PlayerLocomotion.PLOC_State.Lying;
        // Set before the change so Keep and Drive already see the new state if ChangeState throws.
        _wantedState = state;

        try
        {
            if (state != PlayerLocomotion.PLOC_State.Climbing)
            {
                _locomotion.ChangeState(state, false);
            }
            else
            {
                var nearest = NearestLadder(Agent.Position);
                if (nearest != null) _sync.IncomingClimbLadder(new pPlayerClimbLadder { LadderID = nearest.SyncID });
                else
                {
                    Log.For(_owner).ErrorOnce("A puppet player could not climb: the level has no ladder within "
                        + LadderReach + " m of it.");
                    // With no ladder, the held state falls back to Standard, and Keep does not try
                    // to climb.
                    _wantedState = PlayerLocomotion.PLOC_State.Standard;
                    return;
                }
            }
            _bot?.SetEnabled(false);
            if (wasLying && _hasWielded) _sync.WantsToWieldSlot(_wielded, equip: false);
            SettleWhilePaused();
        }
        catch (Exception ex)
        {
            Log.For(_owner).ErrorOnce("core-puppet-player-could-not-enter",
                "A puppet player could not enter " + state + ": " + ex);
        }
    }

    /// <summary>
    ///   Restores the player's animator and culling, and lets go of the player.
    /// </summary>
    public void Dispose()
    {
        // Animator and culler are put back only while the player still exists.
        if (Held && Agent.AnimatorBody != null)
        {
            Agent.AnimatorBody.speed = _speed;
            Agent.AnimatorBody.cullingMode = _culling;
        }
        if (Held && _culler != null && _culler.Culler != null) _culler.Culler.Hidable = true;

        // Removed by the cached pointers, so a destroyed player is still let go from both sets.
        PuppetMovementHook.Held.Remove(_locomotionPointer);
        Puppets.HeldPlayers.Remove(_pointer);
        _disposed = true;
    }

    private readonly PlayerAIBot? _bot;
    private readonly PlayerLocomotion _locomotion;

    private readonly Player.PlayerSync _sync;
    private readonly Animator? _body;
    private readonly CullingSystem.C_MovingCuller? _culler;
    private readonly AnimatorCullingMode _culling;
    private readonly float _speed;
    private readonly IntPtr _pointer;
    private readonly IntPtr _locomotionPointer;
    private InventorySlot _wielded;
    private bool _hasWielded;
    private float _nextWield;
    private ItemEquippable? _heldItem;

    /// <summary>The state layer of the player's animator.</summary>
    private const int BodyMoveLayer = 1;

}
