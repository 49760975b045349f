using System;
using System.Collections.Generic;
using ForgeCore;
using SNetwork;
using UnityEngine;

namespace ForgeVisual;

/// <summary>A provider's claim on player looks.</summary>
public sealed class PlayerLookProvision : IDisposable
{
    internal IPlayerLookProvider Provider { get; }
    internal string Id { get; }

    internal PlayerLookProvision(string id, IPlayerLookProvider provider)
    {
        Id = id;
        Provider = provider;
    }

    /// <summary>Tells readers a player's look has changed, so it should be read again.</summary>
    public void Changed(SNetwork.SNet_Player player)
    {
        // Only the provision currently routed may raise the event; a refused or withdrawn one is
        // ignored.
        if (ReferenceEquals(PlayerLooks.Current, this)) PlayerLooks.Raise(player);
    }

    public void Dispose() => PlayerLooks.Withdraw(this);
}

/// <summary>Routes player looks to the one provider that holds them.</summary>
public static class PlayerLooks
{
    private static readonly LookRouter<PlayerLookProvision> Router = new();

    internal static PlayerLookProvision? Current => Router.Provider;

    /// <summary>Somebody's look may have begun or ended - read it again.</summary>
    public static event Action<SNetwork.SNet_Player>? Changed;

    /// <summary>Models hung on bodies, by the model's pointer.</summary>
    private static readonly Dictionary<IntPtr, (Transform Model, IntPtr Body)> Hung = [];
    private static readonly List<IntPtr> Gone = [];

    public static PlayerLookProvision? Provide(string id, IPlayerLookProvider provider)
    {
        var provision = new PlayerLookProvision(id, provider);
        // The first id to provide keeps the looks; any later claim gets null and one logged error.
        if (Router.Provide(id, provision)) return provision;
        Plugin.Logger.ErrorOnce("visual-player-look-provider-taken", $"ForgeVisual player looks: {id} is refused, {Router.Id} already provides them.");
        return null;
    }

    /// <summary>How a player looks, as the current provider describes it.</summary>
    public static PlayerLook? Describe(SNetwork.SNet_Player? player)
    {
        var provision = Current;
        if (provision is null || player == null) return null;
        try
        {
            var data = provision.Provider.Describe(player);
            // The look carries the provider's id, so Dress can route it back to the same
            // provision.
            return data is null ? null : new(provision.Id, data);
        }
        catch (Exception ex)
        {
            Plugin.Logger.ErrorOnce("visual-player-look-describe", $"ForgeVisual player looks: {provision.Id} failed to describe a player: {ex.Message}");
            return null;
        }
    }

    public static ILookDress? Dress(PlayerLook look, Animator body)
    {
        var provision = Router.For(look);
        // This is null when the router has no provision for the look or the body is gone, and when
        // the provider throws.
        if (provision is null || body == null) return null;
        try { return provision.Provider.Dress(look.Data, body); }
        catch (Exception ex)
        {
            Plugin.Logger.ErrorOnce("visual-player-look-dress", $"ForgeVisual player looks: {provision.Id} failed to wear a look: {ex.Message}");
            return null;
        }
    }

    /// <summary>Hangs a look's model on a body and records it.</summary>
    public static void Hang(GameObject model, Animator body)
    {
        if (model == null || body == null) throw new ArgumentNullException(model == null ? nameof(model) : nameof(body));
        // Destroyed models are pruned here, gathered into Gone first because a dictionary cannot
        // be changed while it is enumerated.
        if (Hung.Count > 0)
        {
            Gone.Clear();
            foreach (var (key, (held, _)) in Hung)
            {
                if (held == null || held.WasCollected) Gone.Add(key);
            }
            foreach (var key in Gone) Hung.Remove(key);
        }
        var node = model.transform;
        node.SetParent(body.transform, false);
        // Keyed by the model, so hanging the same model again replaces its body.
        Hung[node.Pointer] = (node, body.Pointer);
    }

    /// <summary>Whether a node is, or lies under, a hung model.</summary>
    public static bool Worn(Transform? node)
    {
        if (Hung.Count == 0) return false;
        // Walks up to the root, so every ancestor costs one lookup; an entry whose model was
        // destroyed does not count.
        for (Transform? at = node; at != null; at = at.parent)
        {
            if (Hung.TryGetValue(at.Pointer, out var hung) && hung.Model != null && !hung.Model.WasCollected) return true;
        }
        return false;
    }

    /// <summary>Fills a buffer with every registered model on one animator that still stands.</summary>
    internal static void HungOn(IntPtr body, List<Transform> into)
    {
        into.Clear();
        foreach (var hung in Hung.Values)
        {
            if (hung.Body == body && hung.Model != null && !hung.Model.WasCollected) into.Add(hung.Model);
        }
    }

    internal static void Withdraw(PlayerLookProvision provision) => Router.Withdraw(provision);

    internal static void Raise(SNetwork.SNet_Player player)
    {
        // A throwing handler is logged, and handlers after it in the invocation list do not run
        // for this change.
        try { Changed?.Invoke(player); }
        catch (Exception ex) { Plugin.Logger.ErrorOnce("visual-player-look-changed", $"ForgeVisual player looks: a Changed handler threw: {ex.Message}"); }
    }
}
