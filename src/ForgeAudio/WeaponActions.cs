using ForgeCore;

namespace ForgeAudio;

/// <summary>Claims over a weapon's actions (reload start and end, dry fire): the first live claim in
/// order on that weapon, wanting that action, is told of it.</summary>
internal static class WeaponActions
{
    internal static readonly ClaimBook<WeaponActionClaim> Book = new();
    private static bool _subscribed;

    internal static WeaponActionClaim Claim(string modId, Item weapon, WeaponAction kinds, Action<WeaponAction> handler, int priority)
    {
        if (weapon == null) throw new ArgumentNullException(nameof(weapon));
        var claim = new WeaponActionClaim(modId, weapon, kinds, priority, handler);
        var refused = !AudioKit.ValidIdentity(modId) ? "invalid mod ID"
            : handler == null ? "no handler"
            : kinds == 0 || (kinds & ~(WeaponAction.ReloadStart | WeaponAction.ReloadDone | WeaponAction.DryFire)) != 0 ? "no known weapon actions"
            : !AudioKit.OnMainThread ? "not on the Unity main thread"
            : weapon.WasCollected ? "the weapon is gone"
            : null;
        if (refused != null)
        {
            AudioLog.Report(AudioError.InvalidOptions, (modId ?? "?") + ": weapon action claim refused (" + refused + ").");
            return claim;
        }

        Plugin.InstallHooks(HookGroup.Weapon);
        claim.Entry = Book.Add(claim, priority, new HashSet<nint> { weapon.Pointer });
        return claim;
    }

    /// <summary>Reload start and end come from ForgeCore's own reload hooks.</summary>
    internal static void Subscribe()
    {
        if (_subscribed) return;
        _subscribed = true;
        GameHooks.ReloadTriggered.Before(item => Fire(item, WeaponAction.ReloadStart));
        GameHooks.ReloadDone.Before(item => Fire(item, WeaponAction.ReloadDone));
    }

    /// <summary>A weapon did an action; true when a claim took it.</summary>
    internal static bool Fire(Item weapon, WeaponAction action)
    {
        if (weapon == null) return false;
        foreach (var entry in Book.Entries)
        {
            var claim = entry.Claim;
            if (!entry.Live || (claim.Kinds & action) == 0 || !entry.Collected.Contains(weapon.Pointer)) continue;
            try { claim.Handler(action); }
            catch (Exception e)
            {
                if (!claim.HandlerFailed) AudioLog.Report(AudioError.CallbackFailed, claim.ModId + ": weapon action handler failed: " + e);
                claim.HandlerFailed = true;
            }

            return true;
        }

        return false;
    }

    internal static void Clear() => Book.Clear();
}
