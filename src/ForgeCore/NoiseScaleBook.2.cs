using System;
using System.Collections.Generic;

namespace ForgeCore;

/// <summary>Per-player movement-noise multipliers a mod leases and withdraws.</summary>
/// <remarks>
/// A player's <i>largest</i> leased multiplier (default 1f) is what <see cref="Factor"/> returns for them.
///
/// #### Why lease and withdraw
///
/// A multiplication clobbers: whoever applies last wins. <see cref="Add"/> returns an id; <see cref="Remove"/> withdraws exactly that multiplier.
/// Only <see cref="Remove"/> or <see cref="Clear"/> ends a lease.
/// </remarks>
public sealed class NoiseScaleBook
{
    readonly float[] _factor;

    readonly Dictionary<int, List<(int Id, float Multiplier)>> _leases = new();

    int _nextId;

    /// <summary>A book for player IDs below <paramref name="playerIdCapacity"/>; a lease for an ID outside it is refused.</summary>
    public NoiseScaleBook(int playerIdCapacity = 65536) => _factor = new float[playerIdCapacity];

    /// <summary>How many distinct players hold a lease, for diagnostics.</summary>
    public int Count => _leases.Count;

    /// <summary>Whether a lease is currently held for a player.</summary>
    /// <param name="player">The player's ID.</param>
    /// <param name="id">The lease's id, as <see cref="Add"/> returned it.</param>
    public bool Has(int player, int id) => _leases.TryGetValue(player, out var list) && list.Exists(l => l.Id == id);

    /// <summary>Leases a multiplier; returns the new per-player scale.</summary>
    /// <param name="player">The player's ID.</param>
    /// <param name="multiplier">The leased scale; above 0.</param>
    /// <param name="id">The new lease's id, for <see cref="Remove"/>.</param>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="player"/> is outside the capacity the book was created with, or <paramref name="multiplier"/> is 0 or below, or infinite.</exception>
    public float Add(int player, float multiplier, out int id)
    {
        // The unsigned compare rejects a negative ID in the same test as one too large.
        if ((uint) player >= (uint) _factor.Length)
            throw new ArgumentOutOfRangeException(nameof(player), "No such player ID.");
        // Written as !(m > 0) so NaN is refused too, which m <= 0 would let through.
        if (!(multiplier > 0f) || float.IsInfinity(multiplier))
            throw new ArgumentOutOfRangeException(nameof(multiplier), "The multiplier must be above 0.");

        if (!_leases.TryGetValue(player, out var list))
            _leases[player] = list = new List<(int, float)>();

        id = ++_nextId;
        list.Add((id, multiplier));
        // The largest lease wins, so leasing 0.5 after 2 leaves the factor at 2.
        return _factor[player] = Largest(list);
    }

    /// <summary>Withdraws a lease; returns whether one was held.</summary>
    public bool Remove(int player, int id)
    {
        if (!Has(player, id))
            return false;

        var list = _leases[player];
        list.RemoveAll(l => l.Id == id);
        if (list.Count == 0)
        {
            _leases.Remove(player);
            // 0 marks no lease, which Factor reads as the default 1f.
            _factor[player] = 0f;
        }
        else
        {
            _factor[player] = Largest(list);
        }

        return true;
    }

    /// <summary>Withdraws everything.</summary>
    public void Clear()
    {
        // Only players with leases are reset, so clearing costs the leases held, not the capacity.
        foreach (var p in _leases.Keys)
            _factor[p] = 0f;
        _leases.Clear();
    }

    /// <summary>A player's current multiplier: the largest leased, or 1f when none is leased, the ID is out of range, or movementNoise is false.</summary>
    /// <param name="player">The player's ID.</param>
    /// <param name="movementNoise">Whether the noise is one a movement makes.</param>
    public float Factor(int player, bool movementNoise) =>
        movementNoise && (uint) player < (uint) _factor.Length && _factor[player] is var f && f != 0f ? f : 1f;

    static float Largest(List<(int, float)> list)
    {
        // Starting at 0 is sound because every lease is above 0 and the list is never empty here.
        float max = 0;
        foreach (var (_, m) in list)
            max = Math.Max(max, m);
        return max;
    }
}
