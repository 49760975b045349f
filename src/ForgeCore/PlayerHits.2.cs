using Agents;
using HarmonyLib;

namespace ForgeCore;

/// <summary>How a receiver stands toward a hit: whether it is open to it, and the value it reads as.</summary>
/// <param name="Open">False if this hit would not reach it.</param>
/// <param name="Value">What it reads as on the game's healthy-to-dead scale.</param>
public readonly record struct HitState(bool Open, float Value);

/// <summary>
/// The extension points around a player's damage: redirects that change how much is taken, gates on infection, and watchers and observers of hits and infections.
/// </summary>
public static class PlayerHits
{
    /// <summary>The redirects in, in order; empty for none.</summary>
    private static (string Mod, Func<Dam_PlayerDamageBase, float, Agent?, float> Redirect)[] _redirects = Array.Empty<(string, Func<Dam_PlayerDamageBase, float, Agent?, float>)>();
    /// <summary>The infection gates in, in order; empty for none.</summary>
    private static (string Mod, Func<Dam_PlayerDamageBase, pInfection, bool> Allow)[] _gates = Array.Empty<(string, Func<Dam_PlayerDamageBase, pInfection, bool>)>();
    private static (string Mod, Action<Dam_PlayerDamageBase, float, Agent?> Watch)[] _watchers = Array.Empty<(string, Action<Dam_PlayerDamageBase, float, Agent?>)>();
    private static (string Mod, IPlayerHitObserver Watcher)? _hitObserver;
    private static (string Mod, IInfectionObserver Watcher)? _infectionObserver;

    /// <summary>
    /// Changes how much damage a player takes.
    ///
    /// Every redirect is consulted in turn, each given what the one before it returned.
    /// </summary>
    /// <remarks>One per mod. Replaced by registering again, taken off by registering null.</remarks>
    public static void Redirect(string owner, Func<Dam_PlayerDamageBase, float, Agent?, float>? redirect)
    {
        Ensure();
        _redirects = Replace(_redirects, owner, redirect);
    }

    /// <summary>Whether an infection is allowed to be taken right now; any gate answering false holds it.</summary>
    /// <remarks>One per mod. Replaced by registering again, taken off by registering null.</remarks>
    public static void GateInfection(string owner, Func<Dam_PlayerDamageBase, pInfection, bool>? allow)
    {
        Ensure();
        _gates = Replace(_gates, owner, allow);
    }

    /// <summary>True while an infection change is being written through <see cref="WriteAuthoredInfection"/> on this thread.</summary>
    public static bool AuthoredInfection => _authored > 0;

    /// <summary>
    /// Per thread, so a write on one thread does not raise the flag for hooks running on another.
    /// </summary>
    [ThreadStatic] private static int _authored;

    /// <summary>
    /// <c>ModifyInfection</c>, for a control's own change: the same call, with <see cref="AuthoredInfection"/> raised around it.
    /// </summary>
    public static void WriteAuthoredInfection(Dam_PlayerDamageBase damage, pInfection data, bool sync, bool updatePageMap)
    {
        // A counter rather than a flag, so nested writes keep the flag raised until the outermost
        // ends.
        _authored++;
        try { damage.ModifyInfection(data, sync, updatePageMap); }
        finally { _authored--; }
    }

    /// <summary>Watches a player's hits.</summary>
    /// <remarks>One at a time: registering while another mod holds it throws. Cleared by registering null.</remarks>
    public static void Observe(string owner, IPlayerHitObserver? observer)
    {
        Ensure();
        _hitObserver = Slot(_hitObserver, owner, observer);
    }

    /// <summary>Watches the damage a player takes; mods can watch it, not redirect it.</summary>
    /// <remarks>One per mod. Cleared by registering null.</remarks>
    public static void Watch(string owner, Action<Dam_PlayerDamageBase, float, Agent?>? watcher)
    {
        Ensure();
        _watchers = Replace(_watchers, owner, watcher);
    }

    internal static void RunWatchers(Dam_PlayerDamageBase receiver, float damage, Agent? source)
    {
        // Watchers get the same arguments in registration order; a throwing watcher stops the ones
        // after it.
        foreach (var (_, watcher) in _watchers) watcher(receiver, damage, source);
    }

    /// <summary>Watches infections on a player's body.</summary>
    /// <remarks>One at a time, like <see cref="Observe"/>; cleared by registering null.</remarks>
    public static void ObserveInfection(string owner, IInfectionObserver? observer)
    {
        Ensure();
        _infectionObserver = Slot(_infectionObserver, owner, observer);
    }

    /// <summary>Puts ForgeCore's player hit hooks in the first time any of these is asked for.</summary>
    private static void Ensure() => Patches.Ensure("PlayerHits", typeof(PlayerHitHooks));

    /// <summary>One mod's entry: any earlier entry of the owner is taken out, and a non-null handler is added at the end, in a fresh array, since readers run the hooks on every hit.</summary>
    private static (string Mod, T Handler)[] Replace<T>((string Mod, T Handler)[] list, string owner, T? handler) where T : class
    {
        if (owner == null) throw new ArgumentNullException(nameof(owner));
        // Removing the owner first means registering again moves its handler to the end of the
        // order.
        var kept = Array.FindAll(list, entry => entry.Mod != owner);
        if (handler == null) return kept;
        var result = new (string Mod, T Handler)[kept.Length + 1];
        // The old array is never written to, so a reader iterating it while a mod registers is not
        // disturbed.
        kept.CopyTo(result, 0);
        result[kept.Length] = (owner, handler);
        return result;
    }

    /// <summary>The one observer a point holds at a time: set or cleared only by its own owner. Another owner's attempt to set it throws, naming the one holding it.</summary>
    private static (string Mod, T Watcher)? Slot<T>((string Mod, T Watcher)? current, string owner, T? observer) where T : class
    {
        if (owner == null) throw new ArgumentNullException(nameof(owner));
        // Only a non-null request from another owner throws; clearing someone else's observer is
        // ignored below.
        if (current is (var taken, _) && taken != owner && observer != null)
            throw new InvalidOperationException($"PlayerHits already has an observer from {taken}.");
        // Still another one's, and the request is to take it off: nothing to do, and it is not this mod's to take.
        if (current is (var held, _) && held != owner) return current;
        // The owner's own entry is replaced or, with null, cleared.
        return observer != null ? (owner, observer) : null;
    }

    /// <summary>What one damage becomes once every redirect has been asked, each given the last one's answer.</summary>
    internal static float RedirectDamage(Dam_PlayerDamageBase receiver, float damage, Agent? source)
    {
        // Each redirect's result feeds the next: with 10 damage, one halving and one adding 2 give
        // 7 in that order but 6 the other way round.
        foreach (var (_, redirect) in _redirects) damage = redirect(receiver, damage, source);
        return damage;
    }

    /// <summary>Asked before an infection starts: every gate, until one answers false.</summary>
    internal static bool AllowInfection(Dam_PlayerDamageBase receiver, pInfection data)
    {
        foreach (var (_, gate) in _gates)
            if (!gate(receiver, data)) return false;
        return true;
    }

    /// <summary>The hit observer, or null when there is none.</summary>
    internal static IPlayerHitObserver? HitObserver => _hitObserver?.Watcher;

    /// <summary>The infection observer, or null when there is none.</summary>
    internal static IInfectionObserver? InfectionObserver => _infectionObserver?.Watcher;
}
