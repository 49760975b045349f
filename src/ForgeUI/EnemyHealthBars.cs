using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Enemies;
using ForgeCore;
using GameData;
using HarmonyLib;
using UnityEngine;

namespace ForgeUI;

/// <summary>
/// The registry behind <see cref="EnemyHealthBar"/>: which bars are live, and
/// the books the view reads: for each slot, the enemy followed and where its
/// bar is anchored.
/// </summary>
internal static partial class EnemyHealthBars
{
    /// <summary>
    /// Each bar's line of sight is checked at most every 0.1 seconds, and at most 3 bars per frame.
    /// </summary>
    const float SightEvery = 0.1f;
    const float HeadClearance = 0.3f;
    const int SightPerFrame = 3;

    static ConfigEntry<bool> _enabled;
    static EnemyBarsView _view;
    static int _sightCursor;
    static int _sightMask;
    static bool _goneHooked;

    static readonly Dictionary<string, EnemyHealthBar> Registered = new(StringComparer.Ordinal);
    static readonly ScopeSwitches<EnemyHealthBar> Scopes = new();
    internal static readonly EnemyBarBook Book = new();
    /// <summary>
    /// Twelve slots, kept in step with Book.Bars by index.
    /// </summary>
    static readonly Dam_EnemyDamageBase[] Damage = new Dam_EnemyDamageBase[12];
    static readonly Transform[] Body = new Transform[12];
    static readonly Transform[][] Points = new Transform[12][];
    static readonly Renderer[][] Skins = new Renderer[12][];
    static readonly float[] Size = new float[12];
    static readonly long[] HealthKeys = new long[12];
    static readonly Vector3[] Anchors = new Vector3[12];
    static readonly int[] Due = new int[SightPerFrame];

    internal static bool Used { get; private set; }

    internal static EnemyHealthBar Add(EnemyHealthBar bars)
    {
        if (Registered.ContainsKey(bars.Id))
        {
            // A taken name is refused, and null is returned.
            Plugin.Error("ui-enemy-health-bars-not-added-name", $"{bars.Id}: enemy health bars not added: the name is already taken.");
            return null;
        }

        // The anchors and sight checks read through the engine calls, which are resolved before any of them runs.
        if (!EngineCalls.Prepare(out var missing))
        {
            Plugin.Error("ui-enemy-health-bars-not-added-engine", $"{bars.Id}: enemy health bars not added: an engine call is missing ({missing}).");
            return null;
        }

        // The hooks are added once, on the first bar added, and serve every bar after it.
        if (!_goneHooked)
        {
            _goneHooked = true;
            GameHooks.EnemyDead.Before(e => Gone(e));
            GameHooks.EnemyDespawned.Before(e => Gone(e));
            GameHooks.EnemyDestroyed.Before(e => Gone(e));
        }

        LocalHits.Ensure();
        _enabled ??= Settings.Bind("EvtaNix.ForgeCore", "EnemyHealthBars", "Enabled", true,
            "Draws the enemy health bars that mods such as Forge Frames switch on: only for " +
            "enemies you hit and can see. Turn off to hide them in every mod.");
        _view ??= Hud.Add(ModIds.Join("EvtaNix.ForgeCore", "EnemyHealthBars"), new EnemyBarsView(),
            new HudSlot(HudRegion.World));
        // When the view could not be added, the bar is not registered. _view stays null, so the
        // next Add tries again.
        if (_view is null) return null;

        Registered[bars.Id] = bars;
        Used = true;
        return bars;
    }

    internal static bool IsOn(EnemyHealthBar bars) => Scopes.IsOn(bars);

    internal static void SetActive(EnemyHealthBar bars, bool on)
    {
        // Only registered bars can be switched on. Switching off is always allowed.
        if (on && !Registered.ContainsKey(bars.Id)) return;
        if (!Scopes.Set(bars, on)) return;
        // With no active bars left, the followed enemies are dropped.
        if (Scopes.Current is null) Clear();
    }

    internal static void Remove(EnemyHealthBar bars)
    {
        SetActive(bars, false);
        // Unregistered only when this very instance holds the id.
        if (Registered.TryGetValue(bars.Id, out var current) && current == bars)
            Registered.Remove(bars.Id);
    }

    /// <summary>Whose bars are drawn, with the setting to draw them at all.</summary>
    static EnemyHealthBarStyle Live => Scopes.Current is { } bars && _enabled is { Value: true }
        ? bars.Style : null;

    /// <summary>
    /// Whether some mod is watching hits: bars have been used, some are
    /// active, and the setting draws them.
    /// </summary>
    internal static bool WantsLocalHits => Used && Live is not null;

    internal static void Clear()
    {
        Book.Clear();
        // Size and HealthKeys are left as they are. Attach writes both again before they are read.
        Array.Clear(Damage);
        Array.Clear(Body);
        Array.Clear(Points);
        Array.Clear(Skins);
    }

    /// <summary>
    /// Takes a slot's enemy to follow: its damage, health key, body and size,
    /// and the points its head anchor is read from: its limbs, or failing
    /// those its skinned meshes.
    /// </summary>
    static void Attach(int slot, Dam_EnemyDamageBase target)
    {
        Damage[slot] = target;
        // The key is taken once and reused for every health read of this enemy.
        HealthKeys[slot] = ForgeCore.Combat.EnemyKey(target);
        Points[slot] = null;
        Skins[slot] = null;
        var owner = target.Owner;
        var body = owner == null ? null : owner.transform;
        Body[slot] = body;
        // Also the anchor's scale for the rest of its life; never below 0.5.
        Size[slot] = owner == null ? 1f : Math.Max(0.5f, owner.SizeMultiplier);
        if (body == null) return;
        if (target.DamageLimbs is { Length: > 0 } limbs)
        {
            // Counted first so the array holds no empty entries. Limbs destroyed later are still
            // skipped in ComputeAnchor.
            var n = 0;
            for (var i = 0; i < limbs.Length; i++)
                if (limbs[i] != null && limbs[i].transform != null) n++;
            if (n > 0)
            {
                var points = new Transform[n];
                n = 0;
                for (var i = 0; i < limbs.Length; i++)
                    if (limbs[i] != null && limbs[i].transform is { } point)
                        points[n++] = point;
                Points[slot] = points;
                return;
            }
        }

        if (owner.GetComponentsInChildren<SkinnedMeshRenderer>() is { Length: > 0 } skins)
        {
            var renderers = new Renderer[skins.Length];
            for (var i = 0; i < renderers.Length; i++)
                renderers[i] = skins[i];
            Skins[slot] = renderers;
        }
    }

    /// <summary>Frees a slot's enemy and what the attachment was holding of it.</summary>
    static void Detach(int slot)
    {
        Damage[slot] = null;
        Body[slot] = null;
        Points[slot] = null;
        Skins[slot] = null;
    }

    /// <summary>
    /// Once a frame, before the draw: drops the bars whose enemy is gone or
    /// dead, syncs and anchors the rest over the head, ages the books, and
    /// checks line of sight for the few bars that are due.
    /// </summary>
    internal static bool Prepare(float now, float dt,
        out EnemyHealthBarStyle style, out ClipTransform clip, out Vector3 eye)
    {
        clip = default;
        eye = default;
        style = Live;
        // With no live style or no readable view, the books are neither aged nor checked this
        // frame.
        if (style is null || !WorldView.Read(out clip, out eye)) return false;

        // Read on first use, and read again for as long as it stays 0.
        if (_sightMask == 0) _sightMask = LayerManager.MASK_WORLD;
        for (var slot = 0; slot < 12; slot++)
        {
            ref var bar = ref Book.Bars[slot];
            var target = Damage[slot];
            if (!bar.Used)
            {
                // A freed slot still holding an enemy lets it go.
                if (target != null) Detach(slot);
                continue;
            }
            if (target.Gone() || Body[slot].Gone())
            {
                Book.Remove(bar.Key);
                Detach(slot);
                continue;
            }
            var health = ForgeCore.Combat.EnemyHealth(HealthKeys[slot], target);
            // Drops enemies at zero health even before a death hook has fired.
            if (health <= 0f)
            {
                Book.Remove(bar.Key);
                Detach(slot);
                continue;
            }
            var max = target._HealthMax_k__BackingField;
            // A maximum of 0 gives 0, not a division by zero. 30 of 120 gives 0.25.
            Book.Sync(slot, max > 0f ? health / max : 0f);
            Anchors[slot] = ComputeAnchor(slot);
        }
        Book.Tick(now, dt, style.Linger);
        // Fills Due with up to 3 slots. The cursor carries over between frames, so every bar gets
        // its turn.
        var due = Book.DueSight(now, Due, SightPerFrame, ref _sightCursor, SightEvery);
        for (var j = 0; j < due; j++)
        {
            var slot = Due[j];
            // In sight when nothing on the world layers lies between the eye and the anchor.
            Book.Bars[slot].InSight = !EngineCalls.Blocked(eye, Anchor(slot), _sightMask);
        }
        return true;
    }

    internal static Vector3 Anchor(int slot) => Anchors[slot];

    /// <summary>
    /// Where a slot's bar belongs this frame: above its highest limb, else
    /// above the top of its skinned meshes, else above its body's origin, each
    /// in proportion to its size.
    /// </summary>
    static Vector3 ComputeAnchor(int slot)
    {
        var pos = EngineCalls.Position(Body[slot]);
        var size = Size[slot];
        if (Points[slot] is { } points)
        {
            var highest = float.NegativeInfinity;
            for (var i = 0; i < points.Length; i++)
            {
                var point = points[i];
                if (point.Gone()) continue;
                var position = EngineCalls.Position(point);
                // The first of equal heights wins. x and z follow the highest limb.
                if (position.y <= highest) continue;
                highest = position.y;
                pos.x = position.x;
                pos.z = position.z;
            }
            if (highest > float.NegativeInfinity)
            {
                // Highest limb at y 2.0, size 1.5: the anchor is at 2.0 + 0.3 * 1.5 = 2.45.
                pos.y = highest + HeadClearance * size;
                return pos;
            }
        }

        if (Skins[slot] is { } skins)
        {
            var highest = float.NegativeInfinity;
            for (var i = 0; i < skins.Length; i++)
            {
                var skin = skins[i];
                if (skin.Gone() || !EngineCalls.Bounds(skin, out var center, out var extents))
                    continue;
                var top = center.y + extents.y;
                if (top > highest) highest = top;
            }
            if (highest > float.NegativeInfinity)
            {
                pos.y = highest + 0.15f * size;
                return pos;
            }
        }

        // Fallback with no limbs or meshes. At the smallest size of 0.5 this is 0.9 above the
        // origin.
        pos.y += 1.8f * size;
        return pos;
    }

    /// <summary>Whether a slot is following an enemy.</summary>
    internal static bool Tracked(int slot) => Body[slot] != null;
}
