/*
 * Gives each observer of a shared hook a lease tied to the world epoch in force when it
 * subscribed, and delivers observations to every observer whose lease is still active. A lease
 * ends when its owner disposes it, when its callback throws during Publish, or when IsActive sees
 * that the world epoch has moved; ending runs a release action that, for leases made by Subscribe,
 * removes the observer from the fan-out. The observer array is replaced rather than mutated, so
 * Publish iterates a stable snapshot.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;

namespace ForgeCore;

public class HookLease(string consumer, long epoch, Func<long> world,
    Action release, Action<HookLease>? ended = null) : IDisposable
{
    private string _status = "active";
    private readonly Func<long> _world = world ?? throw new ArgumentNullException(nameof(world));
    private Action? _release = release ?? throw new ArgumentNullException(nameof(release));
    private int _ending;
    private readonly Action<HookLease>? _ended = ended;
    private long _callbacks;

    public string Consumer { get; } = consumer;
    public long WorldEpoch { get; } = epoch;
    public string Status => _status;
    public long Callbacks => Interlocked.Read(ref _callbacks);

    public void CallbackEntered()
    {
        Interlocked.Increment(ref _callbacks);
    }
    public bool IsActive
    {
        get
        {
            // Epoch expiry is detected only when something reads IsActive; nothing ends the lease
            // by itself when the world changes.
            if (_status == "active" && _world() != WorldEpoch)
            {
                End("world-epoch-ended");
            }

            return _status == "active";
        }
    }

    public void End(string status)
    {
        // Stops End from re-entering itself, for example from inside the release or ended
        // callback; a nested or concurrent call simply returns.
        if (Interlocked.CompareExchange(ref _ending, 1, 0) != 0)
        {
            return;
        }
        try
        {
            // A null release marks a lease that already ended, so the first status sticks: Dispose
            // after observer-failed leaves the status as observer-failed. If release throws,
            // status and _release stay unchanged and a later End tries again.
            if (_release is null) return;
            _release();
            _release = null;
            _status = status;
            _ended?.Invoke(this);
        }
        finally
        {
            Volatile.Write(ref _ending, 0);
        }
    }

    public void Dispose() => End("released");
}

// Shared active-observer fan-out. A world change aborts delivery, and a failing
// observer has its lease ended and is reported.
public sealed class HookFanout<T>(Func<long> world, Action<string, Exception> failed,
    int budget = 256,
    Func<string, long, Action, Action<HookLease>?, HookLease>? lease = null)
{
    private readonly Func<long> _world = world ?? throw new ArgumentNullException(nameof(world));
    private readonly Action<string, Exception> _failed = failed ?? throw new ArgumentNullException(nameof(failed));
    private readonly int _budget = budget;
    private readonly Func<string, long, Action, Action<HookLease>?, HookLease> _lease =
        lease ?? ((consumer, epoch, release, ended) => new HookLease(consumer, epoch, world, release, ended));
    private long _calls;
    private Observer[] _observers = Array.Empty<Observer>();
    private readonly object _gate = new();

    public long Calls => Interlocked.Read(ref _calls);
    public HookLease[] Leases => _observers.Select(static observer => observer.Lease).ToArray();

    public HookLease Subscribe(string consumer, long worldEpoch, Action<T> callback,
        Action<HookLease>? ended = null)
    {
        if (callback is null) throw new ArgumentNullException(nameof(callback));
        if (string.IsNullOrWhiteSpace(consumer) || consumer.Length > 128)
        {
            throw new ArgumentException("native-hook-consumer-invalid");
        }
        // The caller must pass the current epoch, so a subscription made for an old world is
        // refused here rather than ended on first use.
        if (worldEpoch < 0 || _world() != worldEpoch)
        {
            throw new InvalidOperationException("native-hook-world-epoch-stale");
        }

        // Reading IsActive ends stale leases, whose release drops them from the array, so expired
        // observers count toward neither the duplicate check nor the budget.
        foreach (Observer observer in _observers)
        {
            _ = observer.Lease.IsActive;
        }
        if (_observers.Any(observer => observer.Lease.Consumer == consumer))
        {
            throw new InvalidOperationException("native-hook-consumer-duplicate");
        }
        if (_observers.Length >= _budget)
        {
            throw new InvalidOperationException("native-hook-subscriber-budget");
        }

        HookLease? created = null;
        // The release closure reads created when it runs and removes only the observer holding
        // that exact lease.
        created = _lease(consumer, worldEpoch, () =>
        {
            lock (_gate) _observers = _observers.Where(observer => observer.Lease != created).ToArray();
        }, ended);
        lock (_gate) _observers = _observers.Append(new(created, callback)).ToArray();
        return created;
    }

    public HookDispatch Publish(T observation, long epoch)
    {
        if (epoch < 0 || _world() != epoch)
        {
            return HookDispatch.WorldEpochStale;
        }

        Interlocked.Increment(ref _calls);
        bool delivered = false;
        foreach (Observer observer in _observers)
        {
            // The epoch is checked before every observer, so a world change caused by one callback
            // stops delivery to the rest.
            if (_world() != epoch) return HookDispatch.WorldEpochStale;
            if (!observer.Lease.IsActive) continue;

            try
            {
                observer.Lease.CallbackEntered();
                observer.Callback(observation);
                delivered = true;
            }
            catch (Exception exception)
            {
                observer.Lease.End("observer-failed");
                _failed(observer.Lease.Consumer, exception);
            }
        }

        // Delivered means at least one callback returned normally; if every observer was inactive
        // or threw, the result is NoSubscribers, and a world change by the end overrides both.
        return _world() != epoch
            ? HookDispatch.WorldEpochStale
            : delivered ? HookDispatch.Delivered : HookDispatch.NoSubscribers;
    }

    private sealed record Observer(HookLease Lease, Action<T> Callback);
}
