using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using ForgeCore;
using UnityEngine;

namespace ForgeVisual;

/// <summary>
/// The effect slots one bundle names by role. A mod asks for "the tower
/// death" and gets a working moment; the wiring (which prefab, how it is
/// held, where it sits, its light) lives in the mod's JSON. A mod whose
/// slots cannot be read draws nothing; the reason is in the log.
/// </summary>
public sealed class FxSlots
{
    readonly Dictionary<string, FxHandle> _slots;
    readonly HashSet<string> _none;
    /// <summary>
    /// Each missing slot name is logged at most once per FxSlots instance.
    /// </summary>
    readonly HashSet<string> _reported = new(StringComparer.Ordinal);
    readonly string _modId;

    FxSlots(Dictionary<string, FxHandle> slots, HashSet<string> none, string modId)
    {
        _slots = slots;
        _none = none;
        _modId = modId;
    }

    /// <summary>
    /// A slot that is not in the table says so once in the log, where a
    /// rename used to leave the code and the file drifting apart in silence.
    /// An empty name and a slot the file declares to be nothing are quiet.
    /// </summary>
    public FxHandle Find(string slot)
    {
        // A null name returns Nothing without logging.
        if (slot == null) return FxHandle.Nothing;
        if (_slots.TryGetValue(slot, out var handle)) return handle;
        if (!_none.Contains(slot) && _reported.Add(slot))
            Log.For(_modId.Length == 0 ? "EvtaNix.ForgeCore" : _modId).Error("visual-slot-missing",
                $"effect slot {slot} is not in the loaded slot table: the moment draws nothing.");
        return FxHandle.Nothing;
    }

    /// <summary>True when the slot exists and is declared to be nothing at all.</summary>
    public bool IsNone(string slot) => slot != null && _none.Contains(slot);

    /// <summary>
    /// The model a slot was filled from, or null when it has none.
    /// </summary>
    public ModelHandle Model(string slot)
    {
        // Unlike Find, this logs nothing: unknown and None slots both give null, as does a handle
        // without a prefab.
        return slot != null && _slots.TryGetValue(slot, out var h) ? h.Prefab?.Model : null;
    }

    /// <summary>The slot roles this mod defines.</summary>
    public System.Collections.Generic.IReadOnlyCollection<string> Names => _slots.Keys;

    /// <summary>
    /// Reads <paramref name="slotsPath"/> and registers every prefab its
    /// slots use through <see cref="Fx.Register"/>. Slots name their bundle
    /// prefab; the file can live anywhere in the game folder, but the mod's
    /// own folder is the tidy place (relative paths there resolve next to
    /// the mod's own assembly).
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static FxSlots Load(string modId, string pack, string bundlePath, string slotsPath)
    {
        var log = Log.For(modId);
        // Load is marked NoInlining because GetCallingAssembly must see the mod's own assembly. If
        // the method were inlined, the calling assembly could be the caller's caller. With an
        // empty folder, Path.Combine leaves relative paths relative to the working directory.
        var folder = Path.GetDirectoryName(Assembly.GetCallingAssembly().Location) ?? "";
        var bundle = Path.IsPathRooted(bundlePath) ? bundlePath : Path.Combine(folder, bundlePath);
        var file = Path.IsPathRooted(slotsPath) ? slotsPath : Path.Combine(folder, slotsPath);
        // Both files must exist before anything is parsed or registered. If either is missing, the
        // mod gets Empty and the message is logged once.
        if (!File.Exists(bundle) || !File.Exists(file))
        {
            log.ErrorOnce("visual-slots-not-installed",
                $"effect slots of {modId} are not installed ({bundle}, {file}): its library effects draw nothing (effect media stays out of Git and has to be put there).");
            return Empty;
        }
        try
        {
            // The file is parsed before the bundle is registered, so malformed JSON never
            // registers the bundle.
            using var d = JsonDocument.Parse(File.ReadAllText(file));
            var source = Bundles.Register(modId, pack, bundle);
            if (source == null) return Empty;
            var (slots, none) = Read(source, d.RootElement, log);
            return new FxSlots(slots, none, modId);
        }
        catch (Exception e) when (e is JsonException or StrictJsonException or IOException or InvalidOperationException)
        {
            log.ErrorOnce("visual-slots-refused", $"ForgeVisual effect slots {file} were refused: {e.Message}");
            return Empty;
        }
    }

    static string[] Strings(JsonElement array)
    {
        var list = new string[array.GetArrayLength()];
        var i = 0;
        foreach (var e in array.EnumerateArray()) list[i++] = e.GetString();
        return list;
    }

    static (PointLightSpec Light, float Delay) Light(JsonElement light, string prefix, bool held)
    {
        // A held effect's light may leave Life out; a slot played once has
        // to say how long its light burns.
        StrictJson.OnlyKnown(light, prefix, new[] { "Colour", "Range", "Peak", "Life", "Delay", "Flicker" });
        if (!light.TryGetProperty("Colour", out var c) || c.ValueKind != JsonValueKind.Array || c.GetArrayLength() != 3)
            throw new StrictJsonException(prefix + "Colour", "is required and must be [r, g, b].");
        var channels = new float[3];
        var i = 0;
        foreach (var n in c.EnumerateArray())
        {
            // Each channel must be a number from 0 to 8. Anything else throws before a channel is
            // stored.
            if (n.ValueKind != JsonValueKind.Number || n.GetDouble() < 0 || n.GetDouble() > 8)
                throw new StrictJsonException(prefix + "Colour", "channels are numbers from 0 to 8.");
            channels[i++] = (float)n.GetDouble();
        }
        // Life defaults to 0, which passes only for a held light. A light-only slot is always read
        // as played once, so it must give Life.
        var life = (float)StrictJson.Number(light, prefix, "Life", 0, 0, 10);
        if (!held && life <= 0)
            throw new StrictJsonException(prefix + "Life", "is required above 0 for the light of a slot played once.");
        var point = new PointLightSpec(new Color(channels[0], channels[1], channels[2]),
            (float)StrictJson.Number(light, prefix, "Range", null, 0.1, 50),
            (float)StrictJson.Number(light, prefix, "Peak", null, 0.01, 100),
            life,
            (float)StrictJson.Number(light, prefix, "Flicker", 0.1, 0, 1));
        return (point, (float)StrictJson.Number(light, prefix, "Delay", 0, 0, 10));
    }

    /// <summary>An axis-aligned box as [min x, y, z, max x, y, z].</summary>
    static Bounds Body(JsonElement box, string path)
    {
        if (box.ValueKind != JsonValueKind.Array || box.GetArrayLength() != 6)
            throw new StrictJsonException(path, "must be [min x, y, z, max x, y, z].");
        var n = new float[6];
        var i = 0;
        foreach (var e in box.EnumerateArray())
        {
            if (e.ValueKind != JsonValueKind.Number || Math.Abs(e.GetDouble()) > 1000)
                throw new StrictJsonException(path, "holds numbers from -1000 to 1000.");
            n[i++] = (float)e.GetDouble();
        }
        if (n[0] > n[3] || n[1] > n[4] || n[2] > n[5])
            throw new StrictJsonException(path, "has a minimum above its maximum.");
        var min = new Vector3(n[0], n[1], n[2]);
        var max = new Vector3(n[3], n[4], n[5]);
        // Example: [0, 0, 0, 2, 4, 6] gives centre (1, 2, 3) and size (2, 4, 6). Equal minimum and
        // maximum give a zero-size box.
        return new Bounds((min + max) * 0.5f, max - min);
    }

    /// <summary>
    /// The same range as Body applies, but no ordering check is needed for a single point.
    /// </summary>
    static Vector3 Centre(JsonElement point, string path)
    {
        if (point.ValueKind != JsonValueKind.Array || point.GetArrayLength() != 3)
            throw new StrictJsonException(path, "must be [x, y, z].");
        var n = new float[3];
        var i = 0;
        foreach (var e in point.EnumerateArray())
        {
            if (e.ValueKind != JsonValueKind.Number || Math.Abs(e.GetDouble()) > 1000)
                throw new StrictJsonException(path, "holds numbers from -1000 to 1000.");
            n[i++] = (float)e.GetDouble();
        }
        return new Vector3(n[0], n[1], n[2]);
    }

    internal static (Dictionary<string, FxHandle> Slots, HashSet<string> None) Read(BundleHandle bundle, JsonElement root, ModLog log)
    {
        // The root may hold only Slots; any other key refuses the whole file.
        StrictJson.OnlyKnown(root, "", new[] { "Slots" });
        var table = StrictJson.Object(root, "", "Slots");
        var byOptions = new Dictionary<string, FxHandle>(StringComparer.Ordinal);
        var slots = new Dictionary<string, FxHandle>(StringComparer.Ordinal);
        var none = new HashSet<string>(StringComparer.Ordinal);
        // Slots written exactly alike share one registration; the first
        // slot to name a prefab takes its bare name.
        var claimed = new HashSet<string>(StringComparer.Ordinal);
        // Slots are read in file order, so which slot claims a prefab's bare name depends on that
        // order.
        foreach (var slot in table.EnumerateObject())
        {
            var path = "Slots." + slot.Name + ".";
            StrictJson.OnlyKnown(slot.Value, path, new[]
            {
                "Item", "Size", "Line", "Hold", "Scale", "Seconds", "AxisUp",
                "Spacing", "Copies", "LaserHead", "LaserBodies", "LaserTile", "EndFade", "Linger",
                "Light", "Centre", "Body", "AlwaysDraw", "CullDistance", "None"
            });
            // A None slot still has its keys checked, but it is neither registered nor put in the
            // slot table.
            if (StrictJson.Bool(slot.Value, path, "None"))
            {
                none.Add(slot.Name);
                continue;
            }
            // Light without Item makes a light-only slot. It is named from the pack and slot name,
            // is registered on its own, and is never shared with other slots.
            if (!slot.Value.TryGetProperty("Item", out _) && slot.Value.TryGetProperty("Light", out var point))
            {
                var (p, d) = Light(point, path + "Light.", false);
                var lightHandle = new FxHandle(VisualNames.Join(bundle.Pack, slot.Name), p, d);
                slots[slot.Name] = lightHandle;
                Fx.RegisterLight(lightHandle, bundle.ModId);
                continue;
            }
            if (!slot.Value.TryGetProperty("Item", out var item) || item.ValueKind != JsonValueKind.String)
                throw new StrictJsonException(path + "Item", "is required and must be a prefab name.");
            var name = item.GetString();
            var options = new FxOptions
            {
                DefaultSize = slot.Value.TryGetProperty("Size", out _) ? (float)StrictJson.Number(slot.Value, path, "Size", null, 0.01, 1000) : float.NaN,
                Line = StrictJson.Bool(slot.Value, path, "Line"),
                HoldSeconds = (float)StrictJson.Number(slot.Value, path, "Hold", 0, 0, 3600),
                BaseScale = (float)StrictJson.Number(slot.Value, path, "Scale", 1, 0.0001, 100),
                Seconds = (float)StrictJson.Number(slot.Value, path, "Seconds", 0, 0, 3600),
                AxisUp = StrictJson.Bool(slot.Value, path, "AxisUp"),
                Spacing = (float)StrictJson.Number(slot.Value, path, "Spacing", 0, 0, 100),
                Copies = (int)StrictJson.Number(slot.Value, path, "Copies", 16, 1, 256),
                LaserHead = slot.Value.TryGetProperty("LaserHead", out var head) ? head.GetString() : null,
                LaserBodies = slot.Value.TryGetProperty("LaserBodies", out var bodies) ? Strings(bodies) : null,
                LaserTile = (float)StrictJson.Number(slot.Value, path, "LaserTile", 0, 0, 100),
                EndFade = (float)StrictJson.Number(slot.Value, path, "EndFade", 0, 0, 100),
                Linger = (float)StrictJson.Number(slot.Value, path, "Linger", 8, 0, 100),
                AlwaysDraw = slot.Value.TryGetProperty("AlwaysDraw", out _) ? StrictJson.Bool(slot.Value, path, "AlwaysDraw") : null,
                CullDistance = (float)StrictJson.Number(slot.Value, path, "CullDistance", 0, 0, 5000)
            };
            if (slot.Value.TryGetProperty("Light", out var lit))
            {
                // A slot counts as held only when Hold is above 0, and only then may its light
                // leave out Life.
                var (p, d) = Light(lit, path + "Light.", options.HoldSeconds > 0);
                options.Light = p;
                options.LightDelay = d;
            }
            if (slot.Value.TryGetProperty("Centre", out var at)) options.Centre = Centre(at, path + "Centre");
            if (slot.Value.TryGetProperty("Body", out var body)) options.Body = Body(body, path + "Body");
            // The slot's raw JSON text is the sharing key. Identical bodies under different slot
            // names share one registration, but any change in spacing or key order makes a
            // separate one.
            var key = slot.Value.GetRawText();
            if (!byOptions.TryGetValue(key, out var shared))
            {
                // Example: if Spark is already claimed and byOptions holds 2 entries, the new
                // registration is named Spark.2. The bare name is claimed even when this
                // registration fails.
                shared = Fx.Register(bundle, name, claimed.Add(name) ? name : $"{name}.{byOptions.Count}", options);
                // A null result is cached too, so identical later slots do not retry the
                // registration.
                byOptions[key] = shared;
            }
            // A failed slot is kept out of the table, so Find reports it as missing when it is
            // asked for.
            if (shared == null)
                log.ErrorOnce("visual-slot-effect-unregistered",
                    $"ForgeVisual slot {slot.Name} has no effect: prefab {name} could not be registered.");
            else
                slots[slot.Name] = shared;
        }
        return (slots, none);
    }

    /// <summary>No slots at all: what callers ask for when there are none.</summary>
    public static readonly FxSlots Empty = new FxSlots(new Dictionary<string, FxHandle>(), new HashSet<string>(), "");
}
