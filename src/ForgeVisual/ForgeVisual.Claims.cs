/*
 * Replaces a game gun's muzzle, sight and left-hand align points with sockets placed on a custom
 * model. It saves the game's own transforms so they can be put back later. Create checks the gun's
 * nodes, releases any earlier mount on the same holder, builds the sockets, and then computes rest
 * frames for the left-hand proxy. It then captures the native fields, binds the sockets and
 * registers the mount. A static map allows one mount per holder pointer, and TickAll walks every
 * mount to release dead ones and move the left proxy. Refresh re-captures and re-binds when the
 * weapon item appears after the gun.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Numerics;
using ForgeCore;
using GameData;
using HarmonyLib;
using Player;
using RootMotion.FinalIK;
using UnityEngine;
using Vector3 = System.Numerics.Vector3;

namespace ForgeVisual;

/// <summary>Puts a custom model's muzzle, sight and off-hand sockets on a game gun's part holder.</summary>
public sealed class GunPartMount
{
    /// <summary>
    /// Keyed by the holder's native pointer, so each holder has at most one mount. All is the list
    /// that TickAll walks.
    /// </summary>
    static readonly Dictionary<IntPtr, GunPartMount> ByHolder = new Dictionary<IntPtr, GunPartMount>();
    static readonly List<GunPartMount> All = new List<GunPartMount>();

    readonly Gear.GearPartHolder _holder;
    readonly IntPtr _holderPointer;
    readonly Transform _holderTransform;
    readonly Transform _model;
    readonly Transform _muzzle;
    readonly Transform _sight;
    readonly Transform _leftProxy;
    ItemEquippable _weapon;
    Transform _nativeMuzzle;
    Transform _nativeSight;
    Transform _nativeLeft;
    Transform _weaponMuzzle;
    Transform _weaponSight;
    Transform _weaponLeft;
    Transform _syncLeft;
    PlayerSyncIK _sync;
    Transform _donorGrip;
    Transform _donorLeft;
    GunFrame _gripRest;
    GunFrame _leftRest;
    GunFrame _targetRest;

    GunPartMount(Gear.GearPartHolder holder, Transform model, Transform muzzle, Transform sight,
        Transform leftProxy)
    {
        _holder = holder;
        _holderPointer = holder.Pointer;
        _holderTransform = holder.transform;
        _model = model;
        _muzzle = muzzle;
        _sight = sight;
        _leftProxy = leftProxy;
    }

    bool Alive => _holder != null && !_holder.WasCollected && _model != null && !_model.WasCollected;

    public static GunPartMount Of(Gear.GearPartHolder holder)
    {
        if (holder == null) { return null; }
        // A mount that is no longer alive still sits in the map until TickAll releases it, but Of
        // already returns null for it.
        return ByHolder.TryGetValue(holder.Pointer, out GunPartMount mount) && mount.Alive ? mount : null;
    }

    /// <exception cref="System.IO.InvalidDataException">The gun's hand or sight nodes are not present yet.</exception>
    public static GunPartMount Create(Gear.GearPartHolder holder, Transform model, GunPartPoint points, string name)
    {
        if (holder == null || holder.WasCollected) { throw new ArgumentNullException(nameof(holder)); }
        if (model == null) { throw new ArgumentNullException(nameof(model)); }

        // One part holder carries one set of sockets; a new gun replaces the old one.
        Of(holder)?.Release();

        ItemEquippable weapon = ForgeCore.Gear.ItemOf(holder);
        GunNodes nodes = GunNodes.Of(holder, weapon);
        // The right hand is always required. The left hand and muzzle nodes are required only when
        // the points ask for them.
        if (nodes.RightHand == null || (points.LeftHand.HasValue && nodes.LeftHand == null) ||
            (points.Muzzle.HasValue && nodes.Muzzle == null))
        {
            throw new System.IO.InvalidDataException(
                "The game gun has no node for the points of " + name + " (it is not assembled yet).");
        }

        Transform muzzle = GunMount.PlaceSocket(model, null, "muzzle", points.Muzzle, name);
        Transform sight = GunMount.PlaceSocket(model, null, "SightLook", points.Sight, name);
        // Each socket takes the native node's rotation, so only its position comes from the model.
        if (muzzle != null) { muzzle.rotation = nodes.Muzzle.rotation; }
        if (sight != null && nodes.Sight != null) { sight.rotation = nodes.Sight.rotation; }

        Transform left = null;
        if (points.LeftHand.HasValue)
        {
            // The proxy is parented to the holder rather than the model, because Step places it in
            // holder space.
            left = new GameObject(name + ".LeftHandIK").transform;
            left.SetParent(holder.transform, false);
        }

        GunPartMount mount = new GunPartMount(holder, model, muzzle, sight, left);
        if (points.LeftHand.HasValue)
        {
            // The target rest is the model-space left-hand point converted to holder space,
            // shifted by the wrist offset for the native left hand's rest rotation, and kept at
            // that rotation.
            Vector3 leftLocal = points.LeftHand.GetValueOrDefault();
            mount._donorGrip = nodes.RightHand;
            mount._donorLeft = nodes.LeftHand;
            mount._gripRest = GunMount.Frame(holder.transform, nodes.RightHand);
            mount._leftRest = GunMount.Frame(holder.transform, nodes.LeftHand);
            UnityEngine.Vector3 proxyAtModel = model.TransformPoint(
                new UnityEngine.Vector3(leftLocal.X, leftLocal.Y, leftLocal.Z));
            UnityEngine.Vector3 inHolder = holder.transform.InverseTransformPoint(proxyAtModel);
            Vector3 wrist = GunHold.WristFromTouch(GunMount.Rules.LeftPalm, mount._leftRest.Rotation);
            mount._targetRest = new GunFrame(new Vector3(inHolder.x, inHolder.y, inHolder.z) + wrist,
                mount._leftRest.Rotation);
        }

        // Capture runs before Bind so the native fields are saved before Bind overwrites them.
        mount.Capture(weapon);
        try
        {
            mount.Bind();
            mount.Step();
        }
        catch
        {
            // On failure the fields are put back and the sockets destroyed. The mount is never
            // registered, and the exception still reaches the caller.
            mount.Restore();
            mount.DestroySockets();
            throw;
        }

        ByHolder[holder.Pointer] = mount;
        All.Add(mount);
        GunMount.Hook();
        return mount;
    }

    public void Release()
    {
        // The map entry is removed only if it is this mount, so releasing a replaced mount leaves
        // its successor in place.
        All.Remove(this);
        if (ByHolder.TryGetValue(_holderPointer, out GunPartMount mount) && ReferenceEquals(mount, this))
        {
            ByHolder.Remove(_holderPointer);
        }
        // When the holder is already collected, the field restore is skipped, but the sockets are
        // still destroyed.
        if (_holder != null && !_holder.WasCollected) { Restore(); }
        DestroySockets();
    }

    /// <summary>Follow a weapon that equips after the gun (the wieldable item is made then).</summary>
    internal void Refresh()
    {
        ItemEquippable weapon = ForgeCore.Gear.ItemOf(_holder);
        if (weapon != _weapon) { Capture(weapon); }
        if (_leftProxy != null)
        {
            Transform nativeLeft = _holder.m_aLeftHand;
            // A new native left hand or grip is adopted as donor only if it differs from the proxy
            // and from the current donor, and its rest frame is re-taken.
            if (nativeLeft != null && nativeLeft != _leftProxy && nativeLeft != _donorLeft)
            {
                _donorLeft = nativeLeft;
                _nativeLeft = nativeLeft;
                _leftRest = GunMount.Frame(_holderTransform, nativeLeft);
            }

            if (_holder.m_aRightHand != null && _holder.m_aRightHand != _donorGrip)
            {
                _donorGrip = _holder.m_aRightHand;
                _gripRest = GunMount.Frame(_holderTransform, _donorGrip);
            }
        }
        // Bind runs on every Refresh, pointing the fields back at the sockets whether or not
        // anything changed.
        Bind();
    }

    /// <summary>The second-hand proxy follows the native second hand.</summary>
    internal void Step()
    {
        // Step needs the proxy and both donor hands. A mount built without a left-hand point never
        // moves anything.
        if (_leftProxy == null || _donorGrip == null || _donorLeft == null) { return; }
        GunMount.ApplyFrame(_holderTransform, _leftProxy,
            GunPose.FollowHand(in _gripRest, GunMount.Frame(_holderTransform, _donorGrip),
                in _leftRest, GunMount.Frame(_holderTransform, _donorLeft), in _targetRest));
    }

    internal static void TickAll()
    {
        // The walk goes backwards because Release removes the mount from All.
        for (int i = All.Count - 1; i >= 0; i--)
        {
            GunPartMount mount = All[i];
            if (!mount.Alive) { mount.Release(); }
            else if (mount._weapon == null || !mount._weapon.IsFirstPerson) { mount.Step(); }
        }
    }

    void Capture(ItemEquippable weapon)
    {
        _weapon = weapon;
        // If a field already points at this mount's socket, the previously saved native is kept,
        // so a re-capture after Bind never stores a socket as native.
        _nativeMuzzle = _holder.m_aMuzzle != _muzzle ? _holder.m_aMuzzle : _nativeMuzzle;
        _nativeSight = _holder.m_aSightLook != _sight ? _holder.m_aSightLook : _nativeSight;
        _nativeLeft = _holder.m_aLeftHand != _leftProxy ? _holder.m_aLeftHand : _nativeLeft;
        if (weapon != null)
        {
            _weaponMuzzle = weapon.MuzzleAlign != _muzzle ? weapon.MuzzleAlign : _weaponMuzzle;
            _weaponSight = weapon.SightLookAlign != _sight ? weapon.SightLookAlign : _weaponSight;
            _weaponLeft = weapon.m_leftHandGripAlign != _leftProxy
                ? weapon.m_leftHandGripAlign
                : _weaponLeft;
        }
    }

    void Bind()
    {
        if (_muzzle != null) { _holder.m_aMuzzle = _muzzle; }
        if (_sight != null) { _holder.m_aSightLook = _sight; }
        if (_leftProxy != null) { _holder.m_aLeftHand = _leftProxy; }
        if (_weapon == null) { return; }

        if (_muzzle != null) { _weapon.MuzzleAlign = _muzzle; }
        if (_sight != null) { _weapon.SightLookAlign = _sight; }
        if (_leftProxy != null)
        {
            _weapon.m_leftHandGripAlign = _leftProxy;
            // The wielder's left arm solver is pointed at the proxy as well.
            PlayerSyncIK sync = GunMount.WieldedSyncIK(_weapon);
            // The solver target is saved and changed only if it is not already the proxy, so the
            // first real target is the one restored.
            if (sync != null && sync.m_leftArmSolver.target != _leftProxy)
            {
                _sync = sync;
                _syncLeft = sync.m_leftArmSolver.target;
                sync.SetLeftArmTarget(_leftProxy);
            }
        }
    }

    void Restore()
    {
        // Only fields that still point at this mount's sockets are reset, so values other code set
        // since Bind are left alone.
        if (_muzzle != null && _holder.m_aMuzzle == _muzzle)
        {
            _holder.m_aMuzzle = Live(_nativeMuzzle);
        }
        if (_sight != null && _holder.m_aSightLook == _sight)
        {
            _holder.m_aSightLook = Live(_nativeSight);
        }
        if (_leftProxy != null && _holder.m_aLeftHand == _leftProxy)
        {
            _holder.m_aLeftHand = Live(_nativeLeft);
        }
        if (_weapon != null && !_weapon.WasCollected)
        {
            if (_muzzle != null && _weapon.MuzzleAlign == _muzzle)
            {
                _weapon.MuzzleAlign = Live(_weaponMuzzle);
            }
            if (_sight != null && _weapon.SightLookAlign == _sight)
            {
                _weapon.SightLookAlign = Live(_weaponSight);
            }
            if (_leftProxy != null && _weapon.m_leftHandGripAlign == _leftProxy)
            {
                _weapon.m_leftHandGripAlign = Live(_weaponLeft);
            }
        }
        if (_sync != null && !_sync.WasCollected && _sync.m_leftArmSolver != null &&
            _sync.m_leftArmSolver.target == _leftProxy)
        {
            _sync.SetLeftArmTarget(Live(_syncLeft));
        }
    }

    void DestroySockets()
    {
        foreach (Transform socket in new[] { _muzzle, _sight, _leftProxy })
        {
            if (socket != null && !socket.WasCollected) { UnityEngine.Object.Destroy(socket.gameObject); }
        }
    }

    static Transform Live(Transform value)
    {
        // Unity's overloaded equality reports a destroyed object as null, so a destroyed saved
        // transform comes back here as a true null.
        return value != null ? value : null;
    }
}
