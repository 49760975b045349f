using System;
using UnityEngine;

namespace ForgeVisual
{
    public sealed partial class GunMount
    {
        // Points the holder, the weapon and the synced arm at this mount's proxies and sockets,
        // and puts the hold settings on the weapon. WritesAttempted is set before the first write,
        // so a failure partway is rolled back from the snapshot.
        private void BindChecked(Bindings native)
        {
            native.WritesAttempted = true;
            var holder = _holder;
            holder.m_aRightHand = _rightProxy;
            holder.m_aLeftHand = _leftProxy;
            // A socket this mount lacks leaves the game's node in place.
            if (_muzzle != null) holder.m_aMuzzle = _muzzle;
            if (_sight != null) holder.m_aSightLook = _sight;
            if (_shell != null) holder.m_aShellEject = _shell;
            if (_flashlight != null) holder.m_aFlashlight = _flashlight;
            var weapon = native.Weapon;
            if (weapon != null)
            {
                weapon.m_rightHandGripAlign = _rightProxy;
                weapon.m_leftHandGripAlign = _leftProxy;
                if (_muzzle != null) weapon.MuzzleAlign = _muzzle;
                if (_sight != null) weapon.SightLookAlign = _sight;
                ApplyHold(weapon);
            }
            native.SyncIK?.SetLeftArmTarget(_leftProxy);
            // A binding made in first person is the first-person binding.
            _boundFirstPerson = FirstPerson;
        }

        // Before the first-person holder places the arms: finds the mount of the item in hand,
        // binds it for first person, reseats it from the donor's nodes (TickAll leaves first-person
        // mounts alone) and reads the arms' reach once.
        private static void BeforeHolderLateUpdate(FirstPersonItemHolder holder)
        {
            try
            {
                var item = holder != null ? holder.WieldedItem : null;
                var pointer = item != null ? item.Pointer : IntPtr.Zero;
                if (pointer != _heldItem)
                {
                    // Another item (or none) is in hand: the last mount leaves first person.
                    Drop();
                    _heldItem = pointer;
                    _inHands = IntPtr.Zero;
                    if (item == null) return;
                    foreach (var candidate in All)
                    {
                        if (candidate._owner == item && candidate.Alive)
                        {
                            _held = candidate;
                            break;
                        }
                    }
                    if (_held == null) return;
                    _inHands = pointer;
                    _held._inHand = true;
                    _held._boundFirstPerson = false;
                }
                var mount = _held;
                if (mount == null) return;
                if (!mount.Alive)
                {
                    _inHands = IntPtr.Zero;
                    Drop();
                    return;
                }
                // A mount whose binding failed for this item is not bound again every frame.
                if (!mount._boundFirstPerson && mount._missItem != pointer)
                {
                    try
                    {
                        mount.Refresh();
                    }
                    catch
                    {
                        mount._missItem = pointer;
                        throw;
                    }
                }
                mount.RefreshView();
                mount.Follow();
                mount.ReadReach(holder);
            }
            catch (Exception ex)
            {
                Plugin.Logger.ErrorOnce("visual-gun-in-hand-failed", "ForgeVisual could not hold a gun model in hand: " + ex);
            }
        }
    }
}
