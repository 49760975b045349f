using System;

namespace ForgeCore;

/// <summary>
/// What a flying shot has already been counted for, between the shot and the host's answer.
///
/// Each predicted shot is an entry in a fixed ring, and each body it was aimed at is a subject row
/// holding the host's last stated level, the amount still outstanding against it and whether a
/// kill has been predicted on it. A body keeps the kill predicted against it, so a second
/// prediction on the same body does not count another. The host's answer closes the matching
/// entries; an entry left unanswered retires after <see cref="TimeoutSeconds"/>. Every change is
/// reported as a <see cref="PredictionClosure"/>, so the caller's tallies stay balanced.
///
/// Fixed capacity throughout, so nothing allocates during a fight. Pure of the game.
/// </summary>
internal sealed class PredictionBook
{
    /// <summary>
    /// One predicted shot. Open turns false when it is answered or expired. Its slot is reclaimed
    /// only when the head passes it.
    /// </summary>
    private struct Entry
    {
        public long Key;
        public float Amount;
        public float Born;
        public bool Open;
    }

    /// <summary>
    /// A kill prediction that expired unanswered, kept for ShownKillSeconds. A late host kill is
    /// then counted again but not shown twice.
    /// </summary>
    private struct Shown
    {
        public long Key;
        public float At;
        public bool Used;
    }

    private struct Subject
    {
        public long Key;
        public bool Used;
        public bool HasKnown;
        public bool Seeded;
        public bool KillPredicted;
        public float Known;
        public float Pending;
        public float Touched;
        /// <summary>
        /// Stamps compare by signed 16-bit difference, so a wrap from 65535 to 0 reads as newer.
        /// </summary>
        public ushort Stamp;
        public int Count;
        /// <summary>
        /// These are wrapping byte counters. Only their signed 8-bit difference is ever read.
        /// </summary>
        public byte KnownCount;
        public byte SettledCount;
        public int Expired;
    }

    public const int Entries = 256;
    public const int Subjects = 128;
    public const int ShownKills = 16;
    public const float TimeoutSeconds = 3f;
    public const float ShownKillSeconds = 30f;

    private readonly Entry[] _entries = new Entry[Entries];
    private readonly Subject[] _subjects = new Subject[Subjects];
    private readonly Shown[] _shown = new Shown[ShownKills];
    /// <summary>
    /// Entries run from _head in insertion order, modulo Entries. _count includes closed entries
    /// the head has not yet passed.
    /// </summary>
    private int _head;
    private int _count;
    private int _nextShown;

    /// <summary>How many predicted shots are still outstanding. Zero between fights.</summary>
    public int Open { get; private set; }

    private int Find(long key)
    {
        for (var i = 0; i < Subjects; i++)
        {
            if (_subjects[i].Used && _subjects[i].Key == key)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Finds or claims a row. When all 128 are used, it overwrites the least recently touched row
    /// with nothing outstanding and no kill latched, and that row's level is lost. Returns -1 when
    /// every row is busy.
    /// </summary>
    private int Row(long key, float now)
    {
        var slot = Find(key);
        if (slot >= 0)
        {
            _subjects[slot].Touched = now;
            return slot;
        }

        var stale = -1;
        for (var i = 0; i < Subjects; i++)
        {
            ref var row = ref _subjects[i];
            if (!row.Used)
            {
                slot = i;
                break;
            }

            // A prediction's total is still wanted; a predicted kill needs the latch to hold. Only
            // an already-settled row is replaced.
            if (row.Count != 0 || row.KillPredicted)
            {
                continue;
            }

            if (stale < 0 || row.Touched < _subjects[stale].Touched)
            {
                stale = i;
            }
        }

        if (slot < 0)
        {
            slot = stale;
        }

        if (slot < 0)
        {
            return -1;
        }

        _subjects[slot] = new() { Key = key, Used = true, Touched = now };
        return slot;
    }

    /// <summary>
    /// Records older than ShownKillSeconds are cleared as they are met. take also consumes a fresh
    /// match.
    /// </summary>
    private bool WasShown(long key, float now, bool take)
    {
        for (var i = 0; i < ShownKills; i++)
        {
            ref var shown = ref _shown[i];
            if (!shown.Used || shown.Key != key)
            {
                continue;
            }

            var fresh = now - shown.At <= ShownKillSeconds;
            if (take || !fresh)
            {
                shown = default;
            }

            if (fresh)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The oldest open entries are taken as already reflected in Known, so only the rest are
    /// subtracted. Example: Known 100, open entries 20 then 30, open count 1: 100 - 30 = 70. The
    /// result never drops below 0.
    /// </summary>
    private float Left(int slot)
    {
        ref var subject = ref _subjects[slot];
        var left = subject.Pending;
        // The byte difference is read as sbyte so counters wrapped past 255 still subtract
        // correctly. A result of 0 or less subtracts every outstanding entry.
        var open = Math.Min((sbyte)(subject.KnownCount - subject.SettledCount) - subject.Expired, subject.Count);

        for (int i = 0, k = _head; i < _count && open > 0; i++, k = (k + 1) % Entries)
        {
            if (_entries[k].Open && _entries[k].Key == subject.Key)
            {
                left -= _entries[k].Amount;
                open--;
            }
        }

        return Math.Max(0f, subject.Known - Math.Max(0f, left));
    }

    /// <summary>
    /// Skips only closed entries at the head. A closed entry behind an open one keeps its slot
    /// until the head reaches it.
    /// </summary>
    private void DropHead()
    {
        while (_count > 0 && !_entries[_head].Open)
        {
            _head = (_head + 1) % Entries;
            _count--;
        }
    }

    /// <summary>
    /// Counts a newly announced shot: how it splits between this level reading and the next.
    /// <paramref name="seed"/> is the entity's level right now, used only when the body has none on
    /// record. Returns false when the table is full and the shot goes uncounted.
    /// </summary>
    public bool Predict(long key, float amount, float seed, float now,
        out float before, out float predicted, out bool kill)
    {
        // A negative amount counts as 0.
        amount = Math.Max(0f, amount);

        var slot = Row(key, now);
        if (slot < 0)
        {
            // With no row, the shot is reported against the seed but recorded nowhere.
            before = Math.Max(0f, seed);
            predicted = Math.Min(amount, before);
            kill = false;
            return false;
        }

        ref var subject = ref _subjects[slot];
        if (!subject.HasKnown)
        {
            subject.Known = seed;
            subject.HasKnown = true;
            subject.Seeded = true;
        }

        before = Left(slot);
        // Predicted never exceeds what is left, so Pending cannot overdraw the level. Example: 40
        // left and a shot of 100 gives predicted 40 and a kill.
        predicted = Math.Min(amount, before);
        // Counted only once per subject, and only while something remains to kill. A second
        // watcher on the same body passes this and finds the mark already set.
        kill = before > 0f && amount >= before && !subject.KillPredicted && !WasShown(key, now, false);

        // Closed head entries are dropped first, so they free room before the full check.
        DropHead();
        // A full ring rejects the shot after its row was already claimed and seeded. kill is
        // cleared so an uncounted shot sets no latch.
        if (_count == Entries)
        {
            kill = false;
            return false;
        }

        if (kill)
        {
            subject.KillPredicted = true;
        }

        _entries[(_head + _count) % Entries] =
            new() { Key = key, Amount = predicted, Born = now, Open = true };
        _count++;
        Open++;

        subject.Pending += predicted;
        subject.Count++;
        return true;
    }

    /// <summary>
    /// Learns the level for one remaining reading. <paramref name="settled"/> is how many of the
    /// settlement's hits are definite.
    /// </summary>
    public void Known(long key, float level, ushort stamp, float now, byte settled = 0)
    {
        var slot = Row(key, now);
        if (slot < 0)
        {
            return;
        }

        ref var subject = ref _subjects[slot];
        if (subject.HasKnown && !subject.Seeded && (short)(stamp - subject.Stamp) <= 0)
        {
            // A reading no newer than the one on record changes nothing.
            return;
        }

        subject.Known = level;
        subject.Stamp = stamp;
        subject.HasKnown = true;
        subject.Seeded = false;
        subject.KnownCount = settled;
        // With nothing outstanding, SettledCount and Expired are reset to match, so Left's open
        // count starts at 0.
        if (subject.Count == 0)
        {
            subject.SettledCount = settled;
            subject.Expired = 0;
        }
    }

    /// <summary>
    /// What a key's last stated level leaves once the predictions still outstanding against it
    /// are taken off. False, with a level of zero, for a key with no level on record.
    /// </summary>
    public bool Remaining(long key, out float level)
    {
        // Find rather than Row: reading never claims or touches a row.
        var slot = Find(key);
        if (slot < 0 || !_subjects[slot].HasKnown)
        {
            level = 0f;
            return false;
        }

        level = Left(slot);
        return true;
    }

    /// <summary>
    /// Settles one remaining reading against what the host then said about it.
    /// <paramref name="settled"/> is how many of the host's hits are definite.
    /// </summary>
    public PredictionClosure Settle(long key, int hits, float amount, bool killed,
        float left, ushort stamp, float now, byte settled = 0)
    {
        // Starts at the host's amount and loses each closed prediction's amount, leaving only the
        // difference the caller still has to apply.
        var closure = new PredictionClosure { AmountDelta = amount };
        var slot = Find(key);
        var expired = 0;
        if (slot >= 0)
        {
            ref var subject = ref _subjects[slot];
            // Hits for entries Expire already retired are matched against the expired count first,
            // so they do not close newer predictions. A kill zeroes the count.
            expired = Math.Min(Math.Max(0, hits), subject.Expired);
            subject.Expired = killed ? 0 : subject.Expired - expired;
            hits -= expired;
        }

        // A kill closes every open entry for the key whatever hits says, and hits may then go
        // negative, clamped below. Otherwise only the oldest hits entries close.
        for (int i = 0, k = _head; i < _count && (hits > 0 || killed); i++, k = (k + 1) % Entries)
        {
            ref var entry = ref _entries[k];
            if (!entry.Open || entry.Key != key)
            {
                continue;
            }

            entry.Open = false;
            Open--;
            hits--;
            closure.AmountDelta -= entry.Amount;
        }

        // hits now counts only what the host itemized beyond the predictions made
        closure.Unmatched = expired + Math.Max(0, hits);

        DropHead();

        if (slot >= 0)
        {
            ref var subject = ref _subjects[slot];
            // Pending and Count are rebuilt from the ring rather than adjusted, so they match
            // exactly the entries still open.
            subject.Pending = 0f;
            subject.Count = 0;
            for (int i = 0, k = _head; i < _count; i++, k = (k + 1) % Entries)
            {
                if (_entries[k].Open && _entries[k].Key == key)
                {
                    subject.Pending += _entries[k].Amount;
                    subject.Count++;
                }
            }

            // The host's level replaces the record only over a seed, an empty record, or an older
            // stamp.
            if (subject.Seeded || !subject.HasKnown || (short)(stamp - subject.Stamp) > 0)
            {
                subject.Known = left;
                subject.Stamp = stamp;
                subject.HasKnown = true;
                subject.Seeded = false;
                subject.KnownCount = settled;
            }

            // SettledCount only moves forward, by signed byte difference.
            if ((sbyte)(settled - subject.SettledCount) > 0)
            {
                subject.SettledCount = settled;
            }

            subject.Touched = now;
        }

        var predictedKill = slot >= 0 && _subjects[slot].KillPredicted;
        if (killed)
        {
            // A kill predicted earlier was counted then; only one nobody predicted is new.
            var shown = WasShown(key, now, take: true);
            // Example: a kill is predicted, expires (KillDelta -1, remembered), then the host
            // confirms it late. KillDelta +1 restores it, and ShowKill stays false because it was
            // already shown.
            closure.KillDelta = predictedKill ? 0 : 1;
            closure.ShowKill = !predictedKill && !shown;
            if (slot >= 0)
            {
                _subjects[slot].KillPredicted = false;
            }
        }
        else if (predictedKill && _subjects[slot].Count == 0)
        {
            // Nothing is outstanding and the host reported no death: withdraw the predicted kill.
            closure.KillDelta = -1;
            _subjects[slot].KillPredicted = false;
        }

        return closure;
    }

    /// <summary>
    /// Retires the oldest open prediction if it has outlived
    /// <see cref="TimeoutSeconds"/> without being answered, so the display
    /// returns to what the host has said. The retired hit is counted as expired,
    /// so a later answer for it is taken as such rather than as a new hit.
    /// </summary>
    public bool Expire(float now, out long key, out PredictionClosure closure)
    {
        closure = default;
        key = 0L;

        DropHead();
        // Only the head is checked, so one call retires at most one prediction. The head is the
        // oldest as long as now never goes backward.
        if (_count == 0 || now - _entries[_head].Born < TimeoutSeconds)
        {
            return false;
        }

        ref var entry = ref _entries[_head];
        key = entry.Key;
        closure.AmountDelta = -entry.Amount;
        entry.Open = false;
        Open--;

        var slot = Find(key);
        if (slot >= 0)
        {
            ref var subject = ref _subjects[slot];

            // The floor absorbs float drift from repeated subtraction.
            subject.Pending = Math.Max(0f, subject.Pending - entry.Amount);
            subject.Count--;
            subject.Expired++;

            if (subject.Count == 0)
            {
                // Set to exactly 0 so no rounding residue outlives the last entry.
                subject.Pending = 0f;
                if (subject.KillPredicted)
                {
                    // The predicted kill never heard back: cancel it, and remember it for a
                    // while so a late answer does not show it twice.
                    subject.KillPredicted = false;
                    closure.KillDelta = -1;
                    // The ring of 16 overwrites its oldest record.
                    _shown[_nextShown] = new() { Key = key, At = now, Used = true };
                    _nextShown = (_nextShown + 1) % ShownKills;
                }
            }
        }

        DropHead();
        return true;
    }

    /// <summary>
    /// Drops what is known about one entity when its teardown is announced. A body with nothing
    /// outstanding is forgotten outright; one with predictions still open keeps them, so their
    /// answer or expiry still balances the tallies, and loses only its stated level.
    /// </summary>
    public void Forget(long key)
    {
        var slot = Find(key);
        if (slot < 0)
        {
            return;
        }

        ref var subject = ref _subjects[slot];
        // The row stays while anything is outstanding. Clearing HasKnown makes the next Predict
        // reseed from its seed.
        if (subject.Count == 0 && !subject.KillPredicted)
        {
            subject = default;
            return;
        }

        subject.HasKnown = subject.Seeded = false;
        subject.Known = 0f;
        subject.KnownCount = subject.SettledCount = 0;
        subject.Expired = 0;
    }

    /// <summary>
    /// Forgets every outstanding level and kill, leaving the book as if nothing had been
    /// predicted. Returns what the caller must undo, so its tallies stay balanced.
    /// </summary>
    public PredictionClosure Clear()
    {
        var closure = new PredictionClosure();
        // Every open amount and every latched kill is reversed before the wipe, so the caller can
        // undo them.
        for (int i = 0, k = _head; i < _count; i++, k = (k + 1) % Entries)
        {
            if (_entries[k].Open)
            {
                closure.AmountDelta -= _entries[k].Amount;
            }
        }

        for (var i = 0; i < Subjects; i++)
        {
            if (_subjects[i].Used && _subjects[i].KillPredicted)
            {
                closure.KillDelta--;
            }
        }

        Array.Clear(_entries);
        Array.Clear(_subjects);
        Array.Clear(_shown);
        _head = _count = _nextShown = 0;
        Open = 0;

        return closure;
    }
}

/// <summary>What one application of answers did to the caller's tallies.</summary>
internal struct PredictionClosure
{
    /// <summary>Change to the amounts subtracted from the entity levels.</summary>
    public float AmountDelta;

    /// <summary>Change to the kills added to the tally.</summary>
    public int KillDelta;

    /// <summary>
    /// True for a kill the host reported that no prediction had claimed and that has not
    /// been shown yet.
    /// </summary>
    public bool ShowKill;

    /// <summary>
    /// How many hits the application found no prediction of this book's own for.
    /// Returned rather than applied to this book.
    /// </summary>
    public int Unmatched;

    /// <summary>
    /// True once this moved the amounts or the kills. Reads only <see cref="AmountDelta"/> and
    /// <see cref="KillDelta"/>; <see cref="Unmatched"/> alone does not count as a change.
    /// </summary>
    public readonly bool Changed => AmountDelta != 0f || KillDelta != 0;
}
