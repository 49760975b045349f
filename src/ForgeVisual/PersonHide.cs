/*
 * Hides a player's or a body's renderers for as long as a PersonHide stays active, and keeps one
 * shared registry of those hides. Persons.Hide builds a PersonHide and Add registers it, counts it
 * against the agent's model switch when it is Switched, and runs its first Refresh. Persons.Tick
 * then drives every hold each frame, running Ghost always and Refresh once Due. Release takes the
 * hold out of the registry, gives its renderers back through HeldOff and destroys its look ghost
 * copies. Clear drops every hold without giving renderers back, then turns all switched models
 * visible again.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Player;
using UnityEngine;

namespace ForgeVisual;

/// <summary>Hides the renderers of a player or a body until released.</summary>
public sealed partial class PersonHide : IDisposable
{
    private const float RefreshSeconds = 0.5f;

    private readonly PlayerAgent? _agent;
    private readonly string _label;
    private readonly PersonHideOptions _options;
    private readonly Transform? _third;
    private readonly Transform? _first;
    /// <summary>
    /// This is the agent's own transform when there is an agent and a third-person root, otherwise
    /// the third-person root, otherwise the first-person holder; a body hide with ThirdPerson gets
    /// the body.
    /// </summary>
    private readonly Transform _reported;
    /// <summary>
    /// Set only for third-person hides without Look, and zero otherwise; it has the same form as
    /// the Body key PlayerLooks.HungOn filters by.
    /// </summary>
    private readonly IntPtr _lookBody;

    private readonly List<Renderer> _held = [];
    /// <summary>
    /// Holds the pointers of renderers already held, so a renderer reached again in a later pass or
    /// under another root is held only once.
    /// </summary>
    private readonly HashSet<IntPtr> _seen = [];
    private readonly List<Transform> _items = [];
    private readonly List<Transform> _looks = [];
    private float _next;
    private readonly PlayerSyncModelData _model;
    /// <summary>
    /// A managed copy of the model's ghost renderers; it stays empty for first-person-only hides
    /// and for models without ghosts.
    /// </summary>
    private readonly Renderer?[] _ghosts = [];
    private Material? _ghostMaterial;
    private readonly List<(GameObject Model, SkinnedMeshRenderer Copy)> _lookGhosts = [];
    private bool _ghostOn;
    /// <summary>
    /// A latch set when the game shows a ghost but has no ghost material; it is cleared when the
    /// ghost goes off, so the next showing tries again.
    /// </summary>
    private bool _ghostMissing;

    internal PersonHide(PlayerAgent? agent, Transform? body, string label, PersonHideOptions options)
    {
        _agent = agent;
        _label = label;
        _options = options;

        // Only a locally owned agent counts as mine; a body hide has no agent and is never mine.
        bool mine = agent != null && agent.IsLocallyOwned;
        if (options.ThirdPerson)
        {
            // A body hide hides the body, the local player hides its sync model, and a remote
            // player hides the whole agent.
            _third = agent == null
                ? body
                : mine ? agent.PlayerSyncModel?.transform : agent.transform;
        }

        if (options.FirstPerson && mine)
        {
            _first = agent!.FPItemHolder?.transform;
        }

        if (options.ThirdPerson && !options.Look && agent != null && agent.AnimatorBody is { } animator)
        {
            _lookBody = animator.Pointer;
        }

        _reported = agent != null && _third != null ? agent.transform : _third ?? _first!;

        // Remote third-person hides also switch the agent's model off through the shared count in
        // Persons.Switch.
        Switched = options.ThirdPerson && agent != null && !mine;
        Active = true;
        // First-person-only hides stop here, so _model stays unset and _ghosts stays empty.
        if (!options.ThirdPerson) return;

        _model = agent != null ? agent.PlayerSyncModel : body != null ? body.GetComponentInParent<PlayerSyncModelData>() : null!;
        var ghosts = _model == null ? null : _model.m_ghostRenderers;
        if (ghosts is null || ghosts.Length == 0) return;
        _ghosts = new Renderer[ghosts.Length];
        for (int i = 0; i < _ghosts.Length; i++) _ghosts[i] = ghosts[i];
        // Look copies take the first ghost renderer's layer; when that renderer is null, -1 is
        // passed and each copy keeps its source's layer instead.
        if (options.Look) LookGhosts(agent != null ? agent.transform : body!, _ghosts[0] == null ? -1 : _ghosts[0]!.gameObject.layer);
    }

    /// <summary>Copies each worn look's skinned meshes, kept off until the game shows its ghost.</summary>
    private void LookGhosts(Transform root, int layer)
    {
        foreach (var drawn in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if (drawn == null || !PlayerLooks.Worn(drawn.transform)) continue;
            var copy = new GameObject("ForgeVisual.LookGhost");
            copy.layer = layer >= 0 ? layer : drawn.gameObject.layer;
            // Parenting with worldPositionStays false puts the new object at the source's own
            // position.
            copy.transform.SetParent(drawn.transform, false);
            var skinned = copy.AddComponent<SkinnedMeshRenderer>();
            skinned.sharedMesh = drawn.sharedMesh;
            // Sharing the source's bones lets the copy deform with the same skeleton.
            skinned.bones = drawn.bones;
            skinned.rootBone = drawn.rootBone;
            skinned.localBounds = drawn.localBounds;
            skinned.sharedMaterials = drawn.sharedMaterials;
            skinned.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            skinned.receiveShadows = false;
            // Copies start off, and only Ghost turns them on.
            skinned.enabled = false;
            _lookGhosts.Add((copy, skinned));
        }
    }

    public bool Active { get; private set; }

    internal PlayerAgent? Agent => _agent;
    internal PersonHideOptions Options => _options;
    internal bool Switched { get; }
    internal bool Due(float now) => now >= _next;

    /// <summary>Holds off every renderer under a root that is not kept, in hand or a worn look.</summary>
    private void Take(Transform root, bool person)
    {
        // Items in hand are gathered again on every call, and only for person roots when Held is
        // off; with Held on, nothing counts as in hand.
        _items.Clear();
        if (!_options.Held && person)
        {
            foreach (var item in root.GetComponentsInChildren<ItemEquippable>(true))
            {
                if (item != null) _items.Add(item.transform);
            }
        }

        foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            // If Add returns false, the renderer is already held and is skipped.
            if (renderer == null || !_seen.Add(renderer.Pointer)) continue;
            var place = renderer.transform;
            if (Holds(place) || (_options.Keep is not null && _options.Keep(renderer)
                || (_options.Look && PlayerLooks.Worn(place))))
            {
                // A kept renderer is removed from _seen again, so a later pass checks it once
                // more, for example after the item leaves the hand.
                _seen.Remove(renderer.Pointer);
                continue;
            }
            HeldOff.Hold(renderer);
            _held.Add(renderer);
        }
    }

    /// <summary>Whether a place lies under an item in hand.</summary>
    private bool Holds(Transform place)
    {
        foreach (var item in _items)
        {
            // IsChildOf is also true for the item's own transform.
            if (place.IsChildOf(item)) return true;
        }

        return false;
    }

    public void Release()
    {
        // Repeat calls do nothing once the hold is inactive.
        if (!Active) return;
        Active = false;
        // Leaving the registry first drops this hold's share of the model switch.
        Persons.Remove(this);

        if (_held.Count > 0 && !_options.Look && ForgeCore.Recording.Watched) ForgeCore.Recording.Model(
            new ForgeCore.ShownModel(ForgeCore.ShownModelKind.Shown, 0, null, null, _held));
        HeldOff.ReleaseAll(_held);
        _seen.Clear();
        DropLookGhosts();
    }

    /// <summary>Shows the look's ghost copies while the game shows the player's ghost.</summary>
    internal void Ghost()
    {
        if (_lookGhosts.Count == 0 || _model == null || _model.WasCollected)
            return;
        bool on = _model.m_ghostEnabled;
        // The game's ghost off clears the latch and turns copies off; with the latch set the
        // copies stay off; the first time the ghost is on, Dress decides.
        if (!on) _ghostMissing = false;
        else if (_ghostMissing) on = false;
        else if (!_ghostOn || _ghostMaterial == null)
        {
            on = Dress();
        }

        // Renderers are touched only when the state actually changes.
        if (on == _ghostOn) return;
        _ghostOn = on;
        foreach (var (_, renderer) in _lookGhosts)
        {
            if (renderer != null && !renderer.WasCollected) renderer.enabled = on;
        }
    }

    /// <summary>Puts the game's ghost material on the copies, once the game has it on hand.</summary>
    private bool Dress()
    {
        var material = _model!.m_ghostMaterial;
        if (material == null)
        {
            _ghostMissing = true;
            Plugin.Logger.ErrorOnce("person-ghost-material-missing",
                $"The game shows the ghost of a person {_label} holds but has no ghost material for it; the look's ghost is not drawn.");
            return false;
        }

        _ghostMaterial = material;
        foreach (var (_, copy) in _lookGhosts)
        {
            if (copy == null || copy.WasCollected) continue;
            // The whole slot array is filled with the ghost material and then assigned back, which
            // keeps the copy's slot count.
            var slots = copy.sharedMaterials;
            for (int m = 0; m < slots.Length; m++) slots[m] = material;
            copy.sharedMaterials = slots;
        }
        return true;
    }

    private void DropLookGhosts()
    {
        foreach (var (model, _) in _lookGhosts)
        {
            if (model != null && !model.WasCollected) UnityEngine.Object.Destroy(model);
        }
        _lookGhosts.Clear();
    }

    public void Dispose() => Release();

    internal string Label => _label;

    /// <summary>Drops a hold whole without giving anything back.</summary>
    internal void Forget()
    {
        // Unlike Release, this neither leaves the registry, gives renderers back nor lowers the
        // switch count.
        Active = false;
        _held.Clear();
        _seen.Clear();
        DropLookGhosts();
    }
}

/// <summary>Hides people's renderers, shared per player.</summary>
public static class Persons
{
    private static readonly List<PersonHide> Holds = [];

    /// <summary>How many hides keep each agent's model switched off.</summary>
    private static readonly Dictionary<IntPtr, (PlayerAgent Agent, int Count)> Switched = [];

    /// <param name="label">Names the caller in the log, so a hide that is wrong says which it was.</param>
    public static PersonHide Hide(PlayerAgent agent, string label, PersonHideOptions? options = null)
    {
        if (agent == null || agent.WasCollected) throw new ArgumentNullException(nameof(agent));
        return Add(new PersonHide(agent, null, Labelled(label), options ?? new PersonHideOptions()));
    }

    /// <param name="label">Names the caller in the log, so a hide that is wrong says which it was.</param>
    public static PersonHide Hide(Animator body, string label, PersonHideOptions? options = null)
    {
        if (body == null || body.WasCollected) throw new ArgumentNullException(nameof(body));
        return Add(new PersonHide(null, body.transform, Labelled(label), options ?? new PersonHideOptions()));
    }

    /// <summary>
    /// Rejects a null or empty label.
    /// </summary>
    private static string Labelled(string label) => string.IsNullOrEmpty(label)
        ? throw new ArgumentException("A label is required.", nameof(label))
        : label;

    private static PersonHide Add(PersonHide hold)
    {
        var agent = hold.Agent;
        var label = hold.Label;
        // The hold is registered before its first Refresh, so if that Refresh fails the hold is
        // still active and Tick keeps trying.
        Holds.Add(hold);
        try
        {
            if (hold.Switched) Switch(agent!, 1);
            hold.Refresh(Scene.Now);
        }
        catch (Exception ex) { Plugin.Logger.ErrorOnce("person-hide-failed", $"Hiding a person for {label} failed: {ex}"); }
        return hold;
    }

    /// <summary>The first hide turns the agent's model off; the last to leave turns it back on.</summary>
    private static void Switch(PlayerAgent agent, int by)
    {
        var key = agent.Pointer;
        // A missing key gives a count of 0. Tracing two hides: the first goes 0 to 1 and hides the
        // model, the second goes 1 to 2 with no call; removals go 2 to 1, then 1 to 0, which drops
        // the entry and shows the model.
        Switched.TryGetValue(key, out var previous);
        int count = previous.Count + by;
        // With a collected agent there is no model, yet the count is still kept.
        var model = agent.WasCollected ? null : agent.PlayerSyncModel;
        if (count <= 0)
        {
            Switched.Remove(key);
            model?.SetAllVisible(true);
            return;
        }

        Switched[key] = (agent, count);
        if (previous.Count == 0) model?.SetAllVisible(false);
    }

    internal static void Remove(PersonHide hold)
    {
        Holds.Remove(hold);
        try { if (hold.Switched) Switch(hold.Agent!, -1); }
        catch (Exception ex) { Plugin.Logger.ErrorOnce("person-show-failed", $"Showing a person for {hold.Label} failed: {ex}"); }
    }

    internal static void Tick(float now)
    {
        // Walks from the end, so a hold removed from Holds during the pass does not shift the
        // holds still to be visited.
        for (int i = Holds.Count - 1; i >= 0; i--)
        {
            var hold = Holds[i];
            // Each hold's ghost step and refresh get their own try, so one failing hold does not
            // stop the rest.
            try { hold.Ghost(); }
            catch (Exception ex) { Plugin.Logger.ErrorOnce("person-ghost-failed", $"Showing a look's ghost for {hold.Label} failed: {ex}"); }
            if (hold.Due(now))
            {
                try { hold.Refresh(now); }
                catch (Exception ex) { Plugin.Logger.ErrorOnce("person-hide-failed", $"Hiding a person for {hold.Label} failed: {ex}"); }
            }
        }
    }

    internal static void Clear()
    {
        foreach (var hold in Holds) hold.Forget();
        Holds.Clear();
        /* The agents themselves may be gone already, in which case there is
           nothing to give back. */
        foreach (var (agent, _) in Switched.Values)
        {
            // Every switched agent's model is shown, whatever its count.
            if (agent != null && !agent.WasCollected && agent.PlayerSyncModel != null) agent.PlayerSyncModel.SetAllVisible(true);
        }
        Switched.Clear();
    }
}
