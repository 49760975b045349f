using System;
using System.Collections.Generic;

namespace ForgeCore;

/// <summary>
/// Which concurrent leases of the player-noise multiplier are in force, per player. Pure over
/// plain values so the arithmetic is testable without the game.
///
/// A player's factor is the largest of its active leases rather than the most recent one, so a
/// short lease cannot overwrite a longer one.
///
/// A player with no lease reads <c>1</c>, preserving the native noise of every player no mod has
/// reached out to.
/// </summary>
internal sealed class NoiseScaleBook
{
    /// <summary>
    /// Each player's leases in the order they were taken. A player's entry goes once its last lease
    /// is removed, so Count counts only players holding leases.
    /// </summary>
    private readonly Dictionary<int, List<(int Id, float Multiplier)>> _leases = new();
    /// <summary>
    /// The cached effective factor, indexed by player ID. 0 means no lease, and Factor reads 0 as
    /// 1.
    /// </summary>
    private readonly float[] _factor;
    private int _nextId;

    public NoiseScaleBook(int playerIdCapacity = 65536) => _factor = new float[playerIdCapacity];

    /// <summary>How many players currently carry leases.</summary>
    public int Count => _leases.Count;

    /// <summary>Whether a lease is still held.</summary>
    public bool Has(int player, int id)
    {
        if (!_leases.TryGetValue(player, out var list))
        {
            return false;
        }

        foreach (var (leaseId, _) in list)
        {
            if (leaseId == id)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Leases a multiplier for one player. Returns the player's new effective factor.</summary>
    public float Add(int player, float multiplier, out int id)
    {
        if (player < 0 || player >= _factor.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(player), "No such player ID.");
        }

        // Written as !(m > 0) so NaN is rejected too, because every comparison with NaN is false.
        if (!(multiplier > 0f) || float.IsInfinity(multiplier))
        {
            throw new ArgumentOutOfRangeException(
                nameof(multiplier),
                "The multiplier must be above 0."
            );
        }

        if (!_leases.TryGetValue(player, out var list))
        {
            _leases[player] = list = new();
        }

        // IDs come from one counter shared by all players and start at 1.
        id = ++_nextId;
        list.Add((id, multiplier));
        // The largest lease wins, not the newest. Example: with leases of 0.5 and 2 the factor is
        // 2, and after the 2 is removed it is 0.5.
        return _factor[player] = Largest(list);
    }

    /// <summary>Drops a lease. Returns false when it was not held, so this never double-drops.</summary>
    public bool Remove(int player, int id)
    {
        if (!Has(player, id))
        {
            return false;
        }

        var list = _leases[player];
        list.RemoveAll(l => l.Id == id);
        if (list.Count == 0)
        {
            _leases.Remove(player);
            _factor[player] = 0f;
        }
        else
        {
            _factor[player] = Largest(list);
        }

        return true;
    }

    /// <summary>Forgets every lease.</summary>
    public void Clear()
    {
        foreach (var player in _leases.Keys)
        {
            _factor[player] = 0f;
        }

        _leases.Clear();
    }

    /// <summary>What the noisiness value is actually scaled by. Zero is never returned.</summary>
    public float Factor(int player, bool movementNoise)
    {
        // Noise that is not from movement, and an out-of-range player, both keep their native
        // value.
        if (!movementNoise || player < 0 || player >= _factor.Length)
        {
            return 1f;
        }

        var factor = _factor[player];
        return factor == 0f ? 1f : factor;
    }

    private static float Largest(List<(int Id, float Multiplier)> list)
    {
        // Every multiplier is above 0, so a non-empty list always yields one of its own values and
        // never this starting 0.
        var largest = 0f;
        foreach (var (_, m) in list)
        {
            largest = Math.Max(largest, m);
        }

        return largest;
    }
}
