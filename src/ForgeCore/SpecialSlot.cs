using System;
using System.Collections.Generic;
using System.Linq;

namespace ForgeCore;

// One explicit claim on the special weapon slot. Its identity is the object returned, so a
// mod that holds two claims owns two answers rather than sharing one name.
public sealed class SpecialSlotLease : IDisposable
{
    private readonly SpecialSlot _slot;
    private readonly Func<string> _refusal;

    internal SpecialSlotLease(SpecialSlot slot, string owner, Func<string> refusal)
    {
        _slot = slot;
        Owner = owner;
        _refusal = refusal;
    }

    public string Owner { get; }
    public string Refusal => _refusal();
    public bool Held => _slot.Holds(this);
    public bool Suspended => _slot.IsSuspended(this);
    public bool Ready => _slot.IsReady(this);

    // Set by the holder when it has stood down; a later claim is ready only once every
    // earlier one is parked. Cleared when the lease is released.
    public bool Parked { get; set; }

    public void Dispose()
    {
        _slot.Release(this);
    }
}

// The claims on the special weapon slot, in the order they were taken, and the player's own
// weapon that the slot held before them.
public sealed class SpecialSlot
{
    private readonly List<SpecialSlotLease> _leases = [];
    private OwnSpecialWeapon _checkpoint;

    internal SpecialSlot()
    {
    }

    public bool Taken => _leases.Count != 0;
    /// <summary>
    /// The newest claim is Top. Every earlier claim is suspended.
    /// </summary>
    public SpecialSlotLease Top => _leases.Count == 0 ? null : _leases[^1];

    public OwnSpecialWeapon Own { get; private set; }
    public bool OwnAway { get; private set; }
    /// <summary>
    /// Refills go to the remembered weapon only while it is away.
    /// </summary>
    public bool RedirectsRefill => OwnAway && Own != null;
    public string CheckpointHolder { get; private set; }

    // Refusal text stays with the caller.
    public SpecialSlotLease Take(string owner, Func<string> refusal)
    {
        if (string.IsNullOrWhiteSpace(owner))
        {
            throw new ArgumentException("Name the owner.", nameof(owner));
        }

        var lease = new SpecialSlotLease(
            this, owner, refusal ?? throw new ArgumentNullException(nameof(refusal)));
        _leases.Add(lease);
        return lease;
    }

    // The weapon found in the slot, compared by value rather than by object: the same gear
    // and checksum keep the remembered weapon, anything else replaces it.
    public void Remember(string gearJson, uint checksum)
    {
        // While the own weapon is away, whatever is in the slot is not the player's, so it is not
        // remembered.
        if (OwnAway)
        {
            return;
        }
        // The same gear keeps its remembered clip and pool. Different gear starts at 0 and 0.
        Own = Own != null && Own.Checksum == checksum && Own.GearJson == gearJson
            ? Own : new OwnSpecialWeapon(gearJson, checksum, 0, 0f);
    }

    // The own weapon leaves the slot, taking its clip and pool with it.
    public void OwnLeaves(int clip, float pool)
    {
        if (Own == null)
        {
            throw new InvalidOperationException("Remember the own weapon before it leaves the slot.");
        }

        Own = Own with { Clip = clip, Pool = pool };
        OwnAway = true;
    }

    // The own weapon is back in the slot; refills are no longer redirected to it.
    public void OwnReturned()
    {
        OwnAway = false;
        // With claims still held, the remembered weapon is kept. It is forgotten only when the
        // slot is free.
        if (_leases.Count == 0)
        {
            Own = null;
        }
    }

    internal void Refilled(float pool)
    {
        if (Own != null)
        {
            Own = Own with { Pool = pool };
        }
    }

    // Remembers the away weapon and the claim holding the slot so they can be recalled later.
    internal void CaptureCheckpoint()
    {
        // The checkpoint records a weapon only while it is away. Otherwise recalling it means the
        // weapon is back.
        _checkpoint = OwnAway ? Own : null;
        CheckpointHolder = OwnAway ? Top?.Owner : null;
    }

    internal void RecallCheckpoint()
    {
        if (_checkpoint != null)
        {
            Own = _checkpoint;
            OwnAway = true;
            return;
        }
        // If no weapon was away at the checkpoint, recalling it acts as a return.
        OwnReturned();
    }

    internal void Clear()
    {
        _leases.Clear();
        Own = _checkpoint = null;
        OwnAway = false;
        CheckpointHolder = null;
    }

    internal bool Holds(SpecialSlotLease lease) => _leases.Contains(lease);

    internal bool IsSuspended(SpecialSlotLease lease)
    {
        var index = _leases.IndexOf(lease);
        // Suspended means held and not the last claim.
        return index >= 0 && index < _leases.Count - 1;
    }

    internal bool IsReady(SpecialSlotLease lease)
    {
        var index = _leases.IndexOf(lease);
        // The first held claim has no earlier ones, so it is always ready.
        return index >= 0 && _leases.Take(index).All(earlier => earlier.Parked);
    }

    internal void Release(SpecialSlotLease lease)
    {
        if (!_leases.Remove(lease))
        {
            // Releasing a lease that is not held, including a second Dispose, changes nothing.
            return;
        }

        // This clears the flag so a released lease does not count as parked.
        lease.Parked = false;
        // While the own weapon is away it stays remembered, so it can still return after the last
        // claim goes.
        if (_leases.Count == 0 && !OwnAway)
        {
            Own = null;
        }
    }

    internal static SpecialSlot Local { get; } = new();
}
