using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace ForgeCore;

/// <summary>
/// What is true of the level that has just been built, and the geometric questions
/// a script asks about a point in it.
/// </summary>
public static partial class Level
{
    /// <summary>
    /// Bit n set means dimension n is present, one bit per slot. For example, dimensions 0 and 2
    /// give 0b101, which is 5.
    /// </summary>
    static ulong _dimensions;

    /// <summary>The number of dimension slots an expedition can hold.</summary>
    const int MaxDimensions = 64;

    /// <summary>
    /// Stamps the dimensions the built level holds.
    /// </summary>
    internal static void SetDimensions(ulong present) => _dimensions = present;

    /// <summary>Whether the level being played holds this dimension.</summary>
    public static bool HasDimension(int dimension) =>
        dimension >= 0 && dimension < MaxDimensions && (_dimensions & (1UL << dimension)) != 0;

    /// <summary>Which expedition is being played, in the game's own terms.</summary>
    public static bool TryActiveExpedition(out uint rundownId, out int tier, out int index)
    {
        rundownId = 0;
        tier = 0;
        index = 0;

        try
        {
            var active = RundownManager.GetActiveExpeditionData();
            rundownId = Globals.Global.RundownIdToLoad;
            tier = (int)active.tier;
            index = active.expeditionIndex;
            return true;
        }
        catch (Exception error)
        {
            ReportExpedition(error);
            // The outs are cleared again because some may already have been written before the
            // throw.
            rundownId = 0;
            tier = 0;
            index = 0;
            return false;
        }
    }

    /// <summary>A key that names the same expedition again later.</summary>
    public static string? ActiveKey
    {
        get
        {
            try { return RundownManager.ActiveExpeditionUniqueKey; }
            catch (Exception error) { ReportExpedition(error); return null; }
        }
    }

    /// <summary>Report a failed read of the active expedition once; it is read every frame.</summary>
    static void ReportExpedition(Exception error)
    {
        // One flag covers both TryActiveExpedition and ActiveKey. Only the first failure from
        // either is logged, and nothing here resets the flag.
        if (_expeditionReported) return;
        _expeditionReported = true;

        Plugin.Logger.ErrorOnce("core-game-could-not-name-active-expedition",
            $"The game could not name the active expedition: {error}");
    }

    static bool _expeditionReported;

    /// <summary>
    /// The course node at a point the script has in world space, in whichever
    /// dimension that point falls in.
    /// </summary>
    /// <remarks>
    /// <para>Answered by <c>TryGetCourseNode</c>, the preferred dimension first.</para>
    /// </remarks>
    public static bool CourseNodeAt(Vector3 position, float sample,
        out AIGraph.AIG_CourseNode? node, out int dimension, int preferredDimension = -1)
    {
        // The default of -1 fails HasDimension, so it goes straight to the scan.
        if (HasDimension(preferredDimension) &&
            TryCourseNode(preferredDimension, position, sample, out node))
        {
            dimension = preferredDimension;
            return true;
        }

        // The scan only reaches dimensions 0 to 20. A dimension of 21 or more is only found when
        // it is the preferred one.
        for (int candidate = 0; candidate < Math.Min(21, MaxDimensions); candidate++)
        {
            // The preferred dimension was already tried above.
            if (candidate == preferredDimension || !HasDimension(candidate)) continue;

            if (TryCourseNode(candidate, position, sample, out node))
            {
                dimension = candidate;
                return true;
            }
        }

        node = null;
        dimension = -1;
        return false;
    }

    /// <summary>The course node nearest a point, in the dimension the caller already holds.</summary>
    public static bool CourseNodeIn(int dimension, Vector3 position, float sample,
        out AIGraph.AIG_CourseNode? node)
    {
        return TryCourseNode(dimension, position, sample, out node);
    }

    /// <summary>The surface directly below a point, at most a given distance down.</summary>
    public static bool FloorBelow(Vector3 from, float distance, out RaycastHit hit)
    {
        return Physics.Raycast(from, Vec.Down, out hit, distance, LayerManager.MASK_WORLD,
            QueryTriggerInteraction.Ignore) && hit.collider != null && !hit.collider.isTrigger;
    }

    /// <summary>
    /// The first surface on the given layers under a point.
    /// </summary>
    public static bool GroundRay(Vector3 from, float distance, int mask, out RaycastHit hit)
    {
        return Physics.Raycast(from, Vec.Down, out hit, distance, mask);
    }

    static bool TryCourseNode(int dimension, Vector3 position, float sample, out AIGraph.AIG_CourseNode? node)
    {
        // WasCollected drops wrappers whose game object has already been collected.
        if (AIGraph.AIG_CourseNode.TryGetCourseNode((eDimensionIndex)dimension, position, sample, out var found) &&
            found != null && found.WasCollected == false)
        {
            node = found;
            return true;
        }

        node = null;
        return false;
    }

    /// <summary>A fingerprint of the level that is currently built, if one is.</summary>
    public static GenerationFingerprint? Fingerprint()
    {
        GenerationFingerprint? result = null;
        // Draining the steps runs every read. The result only arrives through done, which passes
        // null when no floor is built.
        foreach (var _ in FingerprintSteps(found => result = found)) { }
        return result;
    }

    /// <summary>
    /// The same reading, a group at a time.
    /// The value is the category that has just been read; the result holds the rest.
    /// </summary>
    public static IEnumerable<string> FingerprintSteps(Action<GenerationFingerprint?> done)
    {
        // With no floor, no category is yielded at all.
        var floor = LevelGeneration.Builder.CurrentFloor;
        if (floor == null)
        {
            done(null);
            yield break;
        }

        var lines = new Dictionary<string, IReadOnlyList<string>>();

        // ZONES AND AREAS

        // A zone is where a box the generator placed was put, and an area is one of the
        // spaces the generator cut inside it: geomorph, size, gates and spawn points.

        var zones = new List<string>();
        var areas = new List<string>();

        foreach (var zone in floor.allZones)
        {
            if (zone == null) continue;

            // A missing area list counts as zero. The zone line is still recorded and the area
            // loop is skipped.
            var count = zone.m_areas?.Count ?? 0;

            zones.Add(string.Join("|",
                zone.ID,
                (int)zone.DimensionIndex,
                (int)zone.LocalIndex,
                zone.AliasName,
                count,
                Cm(zone.CenterPosition)));

            for (var i = 0; i < count; i++)
            {
                var area = zone.m_areas![i];
                // Null areas are skipped, but i still advances, so each later area keeps its own
                // index in its line.
                if (area == null) continue;

                areas.Add(string.Join("|",
                    zone.ID,
                    i,
                    area.m_geoArea,
                    area.m_geomorph != null ? area.m_geomorph.name : "",
                    (int)area.m_size,
                    area.m_gates?.Count ?? 0,
                    area.m_enemySpawnPoints?.Count ?? 0,
                    Cm(area.Position)));
            }
        }

        // Ordinal sorting keeps a section's hash independent of the order the game lists things
        // in, and of culture.
        lines["zones"] = Sorted(zones);
        lines["areas"] = Sorted(areas);
        yield return "zones";

        // DOORS, TERMINALS AND CONTAINERS

        // What is behind a door, what is at a terminal, what a container holds.
        // Recording the position as well as the name is what makes it visible
        // when something has been moved.

        var security = Describe<LevelGeneration.LG_SecurityDoor>("security").ToList();
        // Yielding between scans lets a caller pause or stop between the FindObjectsOfType calls.
        yield return "security-doors";

        var weak = Describe<LevelGeneration.LG_WeakDoor>("weak").ToList();
        yield return "weak-doors";

        // Both door kinds share one section. The label at the front of each line keeps a security
        // door and a weak door at the same spot distinct.
        lines["doors"] = Sorted(security.Concat(weak));
        lines["terminals"] = Sorted(Describe<LevelGeneration.LG_ComputerTerminal>("terminal").ToList());
        yield return "terminals";
        lines["containers"] = Sorted(Describe<LevelGeneration.LG_ResourceContainer_Storage>("container").ToList());
        yield return "containers";
        lines["generators"] = Sorted(Describe<LevelGeneration.LG_PowerGenerator_Core>("generator").ToList());
        yield return "generators";

        // ITEMS

        // The items placed in the level.
        lines["items"] = Sorted(Describe<LevelGeneration.ItemInLevel>("item").ToList());
        yield return "items";

        // NATIVE CHECKSUM

        // The game's own reading of the whole level, and the checksum of the
        // expedition it was built from.

        var checksum = LevelGeneration.Builder.CombinedCheckSum;
        // A missing builder checksum counts as zero.
        var nativeChecksum = checksum != null ? checksum.Checksum : 0UL;

        var expeditionChecksum = 0U;
        try
        {
            expeditionChecksum = LevelGeneration.Builder.LevelGenExpedition?.GetChecksum() ?? 0;
        }
        catch (Exception error)
        {
            Plugin.Logger.ErrorOnce("core-reading-expedition-checksum-failed-counts-as",
                "Reading the expedition checksum failed; it counts as zero in the level fingerprint: " + error);
        }

        // "native" is a hash of the two checksums rather than of recorded lines, so it has a
        // section but no entry in Lines.
        var fp = new Dictionary<string, string>
        {
            ["native"] = new Fingerprint().Add("combined", nativeChecksum).Add("expedition", (long)expeditionChecksum).Hex(),
        };

        // The whole is a fold of the gathered readings rather than a second pass
        // over the level, so it cannot disagree with what is recorded here.

        foreach (var (name, gathered) in lines)
        {
            var sums = new Fingerprint();
            // Each line is fed in with its category name, so identical lines in different
            // categories hash differently.
            foreach (var line in gathered) sums.Add(name, line);
            fp[name] = sums.Hex();
        }

        var whole = new Fingerprint();
        // Sections are folded in ordinal key order because a Dictionary's enumeration order is not
        // defined.
        foreach (var name in fp.Keys.OrderBy(k => k, StringComparer.Ordinal))
            whole.Add(name, fp[name]);

        // done is called only after the last step. A caller that stops enumerating early never
        // receives a fingerprint.
        done(new GenerationFingerprint
        {
            Whole = whole.Hex(),
            Sections = fp,
            Lines = lines,
            NativeChecksum = nativeChecksum,
            ExpeditionChecksum = expeditionChecksum,
        });
    }

    /// <summary>One category of what is recorded about the level, in a stable order.</summary>
    static IReadOnlyList<string> Sorted(IEnumerable<string> lines)
    {
        // The sequence is copied first, so sorting never touches the caller's collection.
        var list = lines.ToList();
        list.Sort(StringComparer.Ordinal);
        return list;
    }

    /// <summary>
    /// A position, quantised to centimetres and printed without the culture's own idea of
    /// a decimal point, so that two runs in different cultures read the same.
    /// </summary>
    static string Cm(Vector3 v) =>
        Math.Round(v.x * 100).ToString(System.Globalization.CultureInfo.InvariantCulture) + "," +
        Math.Round(v.y * 100).ToString(System.Globalization.CultureInfo.InvariantCulture) + "," +
        Math.Round(v.z * 100).ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>One line per object of a kind, with its name and position.</summary>
    static IEnumerable<string> Describe<T>(string label) where T : UnityEngine.Component
    {
        // Unity's FindObjectsOfType skips inactive objects, so they never appear in a section.
        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<T> found = UnityEngine.Object.FindObjectsOfType<T>();

        for (int i = 0; i < found.Length; i++)
        {
            var entry = found[i];
            // Unity's == treats destroyed objects as null, so those are skipped too.
            if (entry == null) continue;

            // The name rather than the type, because several distinct things share a
            // type and differ only in their object.
            yield return label + "|" + entry.gameObject.name + "|" + Cm(entry.transform.position);
        }
    }
}

/// <summary>
/// A reading of the generated level a script can compare against itself,
/// between runs or between peers.
/// </summary>
/// <remarks>
/// <para>Each section is one category of what the game placed. The whole is a fold
/// of the sections in an order that cannot depend on the order the game returned
/// them in.</para>
/// </remarks>
public sealed class GenerationFingerprint
{
    /// <summary>The game's own checksum of the level.</summary>
    public ulong NativeChecksum { get; init; }

    /// <summary>The checksum of the expedition the level was built from.</summary>
    public uint ExpeditionChecksum { get; init; }

    /// <summary>The whole of it, as hex. This is what two runs are compared by.</summary>
    public string Whole { get; init; } = "";

    /// <summary>
    /// One reading per category. When two runs disagree, this is what says what
    /// disagreed rather than only that something did.
    /// </summary>
    public IReadOnlyDictionary<string, string> Sections { get; init; } =
        new Dictionary<string, string>();

    /// <summary>
    /// What is recorded about the level, one description per thing, by category.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyList<string>> Lines { get; init; } =
        new Dictionary<string, IReadOnlyList<string>>();
}
