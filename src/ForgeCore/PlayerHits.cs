using System;
using System.Linq;
using Agents;

namespace ForgeCore;

/// <summary>
/// A verdict about an arriving hit.
/// </summary>
/// <param name="Open">Whether the hit is open.</param>
/// <param name="Value">The value the verdict carries.</param>
public readonly record struct HitState(bool Open, float Value);

/// <summary>
/// Lets mods change, gate and watch the damage and infection a player takes.
/// </summary>
public static class PlayerHits
{
    /// <summary>
    /// Who holds the hit observer, so a second owner's registration is refused instead of silently
    /// overwriting the first.
    /// </summary>
    private static string _hitOwner;

    /// <summary>Who holds the infection observer, on the same rule.</summary>
    private static string _infectionOwner;

    /// <summary>The hit observer's call before the damage, or null.</summary>
    internal static HitBefore HitBeforeCall;

    /// <summary>The hit observer's call after the damage, or null.</summary>
    internal static Action<Dam_PlayerDamageBase, Agent, HitState> HitAfter;

    /// <summary>The hit observer's call on a fault, or null.</summary>
    internal static Action<HitState> HitFaulted;

    /// <summary>The infection observer's call before the change, or null.</summary>
    internal static Func<Dam_PlayerDamageBase, float> InfectionBefore;

    /// <summary>The infection observer's call after the change, or null.</summary>
    internal static Action<Dam_PlayerDamageBase, pInfection, float> InfectionAfter;

    /// <summary>
    /// How deep this thread is in <see cref="WriteAuthoredInfection"/>.
    /// </summary>
    [ThreadStatic]
    private static int _authored;

    /// <summary>The hit observer's call before the damage; it may change the damage.</summary>
    public delegate HitState HitBefore(Dam_PlayerDamageBase receiver, ref float damage, Agent source);

    /// <summary>Whether the infection being changed right now comes from <see cref="WriteAuthoredInfection"/>.</summary>
    public static bool AuthoredInfection => _authored > 0;

    /// <summary>
    /// Changes a player's infection with <see cref="AuthoredInfection"/> true for the length of the call.
    /// </summary>
    /// <param name="damage">The damage component carrying the infection.</param>
    /// <param name="data">The infection to write.</param>
    /// <param name="sync">Passed on to the game's infection change.</param>
    /// <param name="updatePageMap">Passed on to the game's infection change.</param>
    public static void WriteAuthoredInfection(Dam_PlayerDamageBase damage, pInfection data, bool sync, bool updatePageMap)
    {
        // A count rather than a flag, so a nested call keeps the flag true until the outer call
        // returns; being thread-static, other threads see false.
        _authored++;
        // The finally restores the count even when the game's method throws.
        try { damage.ModifyInfection(data, sync, updatePageMap); } finally { _authored--; }
    }

    public static void Redirect(string owner, Func<Dam_PlayerDamageBase, float, Agent, float> redirect)
    {
        // The hook goes up only on registration, and a throw here leaves the list unchanged;
        // removing never patches.
        if (redirect != null) { Ensure(typeof(PlayerHitRedirectHook)); }
        _redirects = Replace(_redirects, owner, redirect);
    }

    public static void GateInfection(string owner, Func<Dam_PlayerDamageBase, pInfection, bool> allow)
    {
        if (allow != null) { Ensure(typeof(PlayerInfectionHooks)); }
        _gates = Replace(_gates, owner, allow);
    }

    /// <summary>
    /// Sets the one observer of hits on the player.
    /// </summary>
    /// <remarks>
    /// <paramref name="before"/> needs <paramref name="after"/> and <paramref name="faulted"/> with it.
    /// One owner holds this at a time; another owner's registration throws, and a null
    /// <paramref name="before"/> releases the owner's claim.
    /// </remarks>
    public static void Observe(string owner, HitBefore before, Action<Dam_PlayerDamageBase, Agent, HitState> after, Action<HitState> faulted)
    {
        // Every check and the patching come before Claim, so a failed registration leaves the
        // observer and its owner as they were.
        if (before != null)
        {
            if (after == null) { throw new ArgumentNullException(nameof(after)); }
            if (faulted == null) { throw new ArgumentNullException(nameof(faulted)); }
            Ensure(typeof(PlayerHitObserveHooks));
        }
        // False only for another owner's release, which leaves the current observer in place.
        if (!Claim(ref _hitOwner, owner, before != null)) { return; }
        HitBeforeCall = before;
        // On release, the after and fault calls are cleared with before, so none of them is left
        // to run.
        HitAfter = before == null ? null : after;
        HitFaulted = before == null ? null : faulted;
    }

    /// <summary>
    /// Adds an owner's watcher of hits on the player, or with null removes it.
    /// </summary>
    public static void Watch(string owner, Action<Dam_PlayerDamageBase, float, Agent> watcher)
    {
        if (watcher != null) { Ensure(typeof(PlayerHitObserveHooks)); }
        _watchers = Replace(_watchers, owner, watcher);
    }

    /// <summary>The <see cref="Watch"/> handlers, in registration order; a lock-free snapshot array, replaced not mutated.</summary>
    private static (string Owner, Action<Dam_PlayerDamageBase, float, Agent> Watcher)[] _watchers = Array.Empty<(string, Action<Dam_PlayerDamageBase, float, Agent>)>();

    /// <summary>Runs every watcher, in registration order.</summary>
    internal static void RunWatchers(Dam_PlayerDamageBase receiver, float damage, Agent source)
    {
        // The array is read once, so a watcher added during the loop waits for the next hit; a
        // watcher that throws stops the rest.
        foreach (var (_, watcher) in _watchers) { watcher(receiver, damage, source); }
    }

    /// <summary>
    /// Sets the one observer of the player's infection changes.
    /// </summary>
    /// <remarks>
    /// <paramref name="before"/> needs <paramref name="after"/> with it. One owner holds this at a time;
    /// a null <paramref name="before"/> releases the owner's claim.
    /// </remarks>
    public static void ObserveInfection(string owner, Func<Dam_PlayerDamageBase, float> before, Action<Dam_PlayerDamageBase, pInfection, float> after)
    {
        if (before != null)
        {
            if (after == null) { throw new ArgumentNullException(nameof(after)); }
            Ensure(typeof(PlayerInfectionHooks));
        }
        // Same claim rule as the hit observer.
        if (!Claim(ref _infectionOwner, owner, before != null)) { return; }
        InfectionBefore = before;
        InfectionAfter = before == null ? null : after;
    }

    /// <summary>Puts up a hook class the moment a mod registers the handler it carries.</summary>
    /// <remarks>
    /// Throws when the game lacks the hook's target.
    /// </remarks>
    private static void Ensure(Type hooks) => Patches.Ensure("PlayerHits", hooks);

    /// <summary>A new snapshot with one owner's handler replaced; null removes it.</summary>
    private static (string Owner, T Handler)[] Replace<T>((string Owner, T Handler)[] list, string owner, T handler) where T : class
    {
        if (owner == null) { throw new ArgumentNullException(nameof(owner)); }
        // The owner's old entry is removed first, so re-registering moves it to the end: [A, B]
        // with A again gives [B, A].
        var kept = Array.FindAll(list, (entry) => entry.Owner != owner);
        // A null handler just returns the rest; removing an owner that is not there gives the same
        // contents.
        return handler != null ? kept.Append((owner, handler)).ToArray() : kept;
    }

    /// <summary>Records <paramref name="owner"/> against <paramref name="holder"/> when <paramref name="registering"/>; says whether its entry may register; null releases.</summary>
    /// <remarks>
    /// Another owner's registration throws; another owner's release changes nothing.
    /// </remarks>
    private static bool Claim(ref string holder, string owner, bool registering)
    {
        if (owner == null) { throw new ArgumentNullException(nameof(owner)); }
        // Unheld, or held by this same owner: registration takes it and release frees it.
        if (holder != null && holder != owner)
        {
            if (registering) { throw new InvalidOperationException($"PlayerHits already has an observer from {holder}."); }
            return false;
        }
        holder = registering ? owner : null;
        return true;
    }

    /// <summary>The <see cref="Redirect"/> handlers, in registration order; a lock-free snapshot array, replaced not mutated.</summary>
    private static (string Owner, Func<Dam_PlayerDamageBase, float, Agent, float> Handler)[] _redirects = Array.Empty<(string, Func<Dam_PlayerDamageBase, float, Agent, float>)>();

    /// <summary>The <see cref="GateInfection"/> handlers, in registration order; a lock-free snapshot array, replaced not mutated.</summary>
    private static (string Owner, Func<Dam_PlayerDamageBase, pInfection, bool> Handler)[] _gates = Array.Empty<(string, Func<Dam_PlayerDamageBase, pInfection, bool>)>();

    /// <summary>Runs every redirect in registration order, each on the damage the one before returned.</summary>
    internal static float RedirectDamage(Dam_PlayerDamageBase receiver, float damage, Agent source)
    {
        // Order matters: halving and then subtracting 5 turns 20 into 10, then 5.
        foreach (var (_, redirect) in _redirects) { damage = redirect(receiver, damage, source); }
        return damage;
    }

    /// <summary>Whether every gate allows the infection.</summary>
    internal static bool AllowInfection(Dam_PlayerDamageBase receiver, pInfection data)
    {
        // The first refusal stops the rest; with no gates the infection is always allowed.
        foreach (var (_, allow) in _gates) { if (!allow(receiver, data)) { return false; } }
        return true;
    }
}
