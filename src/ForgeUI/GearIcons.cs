/*
 * Lets other code supply, per gear category, a builder for the model that a weapon icon is drawn
 * from, and manages the finished icons. Load queues a render job whose category has a supplied
 * model, and Update and Tick poll that model each frame until it returns an object, reports a
 * problem or runs out of time. The object is then moved onto an unseen layer and passed to
 * IconJobLoad.Complete. Redraw, ClearCached and TryGetDrawn work on a gear's cached sprites and
 * icon file by checksum. The Building flag, the item-spawn hook and PartsStepped keep a
 * game-spawned gear and its later parts on the unseen layer.
 */
using BepInEx.Unity.IL2CPP.Utils;
using ForgeCore;
using GTFO.API;
using Gear;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ForgeUI;

/// <summary>
/// Supplies per-category model builders for weapon icon generation.
/// </summary>
public static class GearIcons
{
    /// <summary>
    /// Keeps the first model given for a category. Supplying the same model again is ignored, and a
    /// different model for a taken category is refused with an error while the first one stays.
    /// </summary>
    public static void Supply(uint category, GearIconModel model)
    {
        if (model == null) throw new ArgumentNullException(nameof(model));
        var queued = Supplied;
        if (queued.TryGetValue(category, out var existing))
        {
            if (existing != model)
                Plugin.Error("ui-gear-icons-category-not-supplied-another", $"Gear icons of category {category} not supplied: another provider already supplies them.");
            return;
        }
        queued[category] = model;
    }

    /// <summary>
    /// Cleared remembers every checksum handled, so a range's icon file is deleted at most once in
    /// the process's lifetime and later calls for it do nothing.
    /// </summary>
    public static void ClearCached(Gear.GearIDRange range)
    {
        var checksum = range.GetChecksum();
        if (Cleared.Add(checksum))
            DeleteFile(checksum);
    }

    /// <summary>
    /// Drops every in-memory copy of the range's icon (the posted-job record, the cached sprite and
    /// each per-instance texture layer), deletes its file and posts new icon jobs. It returns false
    /// and changes nothing while no gear manager exists.
    /// </summary>
    public static bool Redraw(Gear.GearIDRange range)
    {
        if (Gear.GearManager.Current == null)
            return false;
        var checksum = range.GetChecksum();
        Gear.GearManager.m_allGearWithPostedIconJobs?.Remove(checksum);
        GearIconRendering.s_cachedSprites?.Remove(checksum);
        var textures = Gear.GearManager.Current.m_allGearIconTexturesPerInstanceKey;
        if (textures != null)
            foreach (var layer in textures)
                layer?.Remove(checksum);
        DeleteFile(checksum);
        Gear.GearManager.PostIconJobs(range);
        return true;
    }

    /// <summary>
    /// Looks first in the renderer's sprite cache, then in this class's Read cache, and last loads
    /// the sprite from the game's file. The last two steps run only when the game has a file path
    /// for the checksum. A failed load is put in Unreadable, so it is reported once and not retried
    /// until DeleteFile clears it.
    /// </summary>
    public static bool TryGetDrawn(uint checksum, out Sprite icon)
    {
        icon = null;
        var drawn = GearIconRendering.s_cachedSprites;
        if (drawn != null && drawn.ContainsKey(checksum))
        {
            var sprite = drawn[checksum];
            if (sprite != null)
            {
                icon = sprite;
                return true;
            }
        }

        if (!GearIconRendering.TryGetGearIconFilePath(checksum, out var path))
            return false;
        if (Read.TryGetValue(checksum, out var cached) && cached != null)
        {
            icon = cached;
            return true;
        }

        if (Unreadable.Contains(checksum))
            return false;
        if (!GearIconRendering.TryGetGearIconSprite(checksum, out var sprite2) || sprite2 == null)
        {
            Unreadable.Add(checksum);
            Plugin.Error("ui-gear-icon-file-unreadable", $"The game's icon file of gear {checksum} could not be read; that gear is shown without its icon.");
            return false;
        }

        Read[checksum] = sprite2;
        icon = sprite2;
        return true;
    }

    /// <summary>
    /// Registers a decoration root whose renderers Frame leaves out of the icon bounds. Destroyed
    /// objects compare equal to null, so dead entries are pruned on each call.
    /// </summary>
    public static void Unframed(GameObject root)
    {
        if (root == null)
            throw new ArgumentNullException(nameof(root));
        Decorations.RemoveAll(d => d == null);
        Decorations.Add(root);
    }

    /// <summary>
    /// Replaces the render bounds with the union of the loaded gear's active renderers that lie
    /// outside every registered decoration under it. Bounds stay as given when no decoration
    /// belongs to this gear or when every renderer is inside one.
    /// </summary>
    internal static void Frame(GearIconRendering.IconRenderJob job, ref Bounds bounds)
    {
        if (Decorations.Count == 0 || job?.loadedGearGO == null)
            return;
        Decorations.RemoveAll(d => d == null);
        var gear = job.loadedGearGO.transform;
        var roots = new List<Transform>();
        foreach (var decoration in Decorations)
            if (decoration.transform.IsChildOf(gear))
                roots.Add(decoration.transform);
        if (roots.Count == 0)
            return;

        var found = false;
        var framed = new Bounds();
        // Passing false skips inactive objects, so hidden parts do not widen the frame.
        foreach (var renderer in job.loadedGearGO.GetComponentsInChildren<Renderer>(false))
        {
            if (renderer == null)
                continue;
            var at = renderer.transform;
            var inside = false;
            foreach (var root in roots)
                if (at.IsChildOf(root))
                {
                    inside = true;
                    break;
                }

            if (inside)
                continue;
            // A default Bounds would also take in the world origin, so the first renderer replaces
            // it instead of being encapsulated.
            if (found)
                framed.Encapsulate(renderer.bounds);
            else
            {
                framed = renderer.bounds;
                found = true;
            }
        }

        if (found)
            bounds = framed;
    }

    /// <summary>
    /// The native pointer stops the same object from being hidden twice in a row. Hiding a
    /// different gear also drops the followed spawned item and its spawner, so PartsStepped stops
    /// acting on the earlier one.
    /// </summary>
    internal static void Hide(GameObject gear)
    {
        if (gear == null || gear.Pointer == _hiddenGear)
            return;
        _hiddenGear = gear.Pointer;
        _built = null;
        _builtHolder = IntPtr.Zero;
        HideNew(gear);
    }

    /// <summary>
    /// Spawned and PartsStepped are reached from the game only through the hooks installed here.
    /// </summary>
    internal static void FollowBuilds()
    {
        GameHooks.ItemSpawned.After(static (spawn, _) => Spawned(spawn));
        ForgeCore.Patches.Ensure("Gear.Parts", typeof(GearPartsStartedHook));
    }

    /// <summary>
    /// One step of a gear's part assembly. The parts the followed gear (the one spawned for a
    /// weapon picture) gets as it is assembled are moved onto the unseen layer with the rest of
    /// it, so its picture is drawn from it without it showing in the world. The gear's spawner is
    /// noted at its first step, and only its steps count after that.
    /// </summary>
    internal static void PartsStepped(GearPartSpawner spawner)
    {
        if (spawner == null || _built == null) return;
        // A collected item means the followed gear is gone, so following stops and later part
        // steps are ignored.
        if (_built.WasCollected)
        {
            _built = null;
            _builtHolder = IntPtr.Zero;
            return;
        }
        if (_builtHolder == IntPtr.Zero)
        {
            // Until a spawner is noted, only one inside the followed gear is accepted, and its
            // pointer is kept from then on.
            if (!spawner.transform.IsChildOf(_built.transform)) return;
            _builtHolder = spawner.Pointer;
        }
        else if (spawner.Pointer != _builtHolder) return;
        HideNew(_built.gameObject);
    }

    private static void Spawned(ItemSpawn spawn)
    {
        // Building acts once: the first item spawned after it is set is taken as the picture's
        // gear, and the flag is cleared so later spawns are not followed.
        if (!Building || spawn.Item == null)
            return;
        Building = false;
        _built = spawn.Item.TryCast<ItemEquippable>();
        _builtHolder = IntPtr.Zero;
        if (_built == null)
        {
            Plugin.Error("ui-gear-icon-build-not-gear", "The item the game spawned for a weapon picture is no gear; it is not followed and its parts stay visible at the world origin while they are built.");
            return;
        }

        HideNew(_built.gameObject);
    }

    private static void HideNew(GameObject gear)
    {
        var layer = SpareLayers.Unseen();
        // A negative value means there is no spare layer, and the gear keeps its layers.
        if (layer < 0)
        {
            Plugin.Error("ui-gear-icon-no-spare-layer", "No layer is left that no camera draws; the gun the game builds for each weapon picture stays visible at the world origin while it is drawn.");
            return;
        }

        // Passing true includes inactive children, so parts switched on later are already on the
        // unseen layer.
        foreach (var part in gear.GetComponentsInChildren<Transform>(true))
            part.gameObject.layer = layer;
    }

    /// <summary>
    /// Also drops the Read and Unreadable entries so a new file is read fresh. File errors are
    /// reported and swallowed, so callers carry on.
    /// </summary>
    private static void DeleteFile(uint checksum)
    {
        Read.Remove(checksum);
        Unreadable.Remove(checksum);
        try
        {
            if (GearIconRendering.TryGetGearIconFilePath(checksum, out var path) &&
                System.IO.File.Exists(path))
                System.IO.File.Delete(path);
        }
        catch (Exception e)
        {
            Plugin.Error("ui-gear-icon-file", "Gear icon file could not be cleared: " + e);
        }
    }

    /// <summary>
    /// Accepts the job only when its gear's category has a supplied model. IconJobLoad.Begin runs
    /// before the job is queued, and Since records the real start time that the give-up limit
    /// counts from.
    /// </summary>
    internal static bool Load(GearIconRendering.IconRenderJob job)
    {
        var range = job.gearToRender;
        if (range == null)
            return false;
        var category = range.GetCompID(Gear.eGearComponent.Category);
        if (!Supplied.TryGetValue(category, out var model))
            return false;
        IconJobLoad.Begin(job);
        Jobs.Add(new Waiting
        {
            Job = job,
            Category = category,
            Model = model,
            Since = Time.realtimeSinceStartup,
        });
        return true;
    }

    internal static bool Pending => Jobs.Count > 0;

    internal static void Update()
    {
        if (Jobs.Count > 0)
            Tick(Time.realtimeSinceStartup);
    }

    /// <summary>
    /// Polls each queued model once per call, and a model that returns null with no problem is
    /// still loading and is retried. For example, a job queued at 3.0 s is retried through 22.9 s
    /// and given up at 23.0 s. A problem, an exception or a timeout still completes the job, using
    /// an empty placeholder object.
    /// </summary>
    internal static void Tick(float now)
    {
        var index = 0;
        while (index < Jobs.Count)
        {
            var waiting = Jobs[index];
            GameObject built = null;
            string problem = null;
            try
            {
                built = waiting.Model(waiting.Job.gearToRender, out problem);
            }
            catch (Exception e)
            {
                problem = e.ToString();
            }

            if (built == null && problem == null)
            {
                if (now - waiting.Since < GiveUpSeconds)
                {
                    // The index advances only for kept jobs, because RemoveAt shifts the next job
                    // into the current slot.
                    index++;
                    continue;
                }

                problem = $"the model did not load in {GiveUpSeconds} s";
            }

            if (problem != null)
            {
                Plugin.Error("ui-gear-icon-category-empty", $"Gear icon of category {waiting.Category} is empty: {problem}");
                built = new GameObject("Gear icon (no model)");
            }

            // The object is put on the unseen layer before the renderer receives it.
            Hide(built);
            IconJobLoad.Complete(waiting.Job, built);
            Jobs.RemoveAt(index);
        }
    }

    private sealed class Waiting
    {
        internal GearIconRendering.IconRenderJob Job;
        internal uint Category;
        internal GearIconModel Model;
        internal float Since;
    }

    private const float GiveUpSeconds = 20f;
    /// <summary>
    /// Native pointer of the last gear passed to Hide. It is compared in place of the managed
    /// wrapper.
    /// </summary>
    private static nint _hiddenGear;
    internal static bool Building;
    private static ItemEquippable _built;
    /// <summary>
    /// Pointer of the spawner whose part steps are followed. It stays zero until the first matching
    /// step.
    /// </summary>
    private static nint _builtHolder;
    private static readonly Dictionary<uint, GearIconModel> Supplied = new();
    private static readonly List<Waiting> Jobs = new();
    private static readonly HashSet<uint> Cleared = new();
    private static readonly Dictionary<uint, Sprite> Read = new();
    private static readonly HashSet<uint> Unreadable = new();
    private static readonly List<GameObject> Decorations = new();
}
