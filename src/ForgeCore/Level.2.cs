using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using HarmonyLib;

using LevelGeneration;

using SNetwork;

using UnityEngine;
using UnityEngine.AI;

namespace ForgeCore;

/// <summary>Facts about the level under our feet. Level generation's answers: where a course node is,
/// whether the generation succeeded, what dimension a position is in.</summary>
public static class Level
{
    private static ulong _dimensions;

    private const int MaxDimensions = 64;

    internal static void SetDimensions(ulong present) => _dimensions = present;

    private static bool _expeditionReported;

    /// <summary>The active expedition's rundown, tier and index; false when the game cannot name it.</summary>
    public static bool TryActiveExpedition(out uint rundownId, out int tier, out int index)
    {
        rundownId = 0;
        tier = 0;
        index = 0;
        try
        {
            pActiveExpedition expedition = RundownManager.GetActiveExpeditionData();
            rundownId = Globals.Global.RundownIdToLoad;
            tier = (int)expedition.tier;
            index = expedition.expeditionIndex;
            return true;
        }
        catch (Exception error)
        {
            // The outputs are reset to zero on failure, so a half-filled rundown id is never
            // returned alongside false.
            ReportExpedition(error);
            rundownId = 0;
            tier = 0;
            index = 0;
            return false;
        }
    }

    /// <summary>The game's own key for the active expedition, or null if it cannot be read.</summary>
    public static string? ActiveKey
    {
        get
        {
            try
            {
                return RundownManager.ActiveExpeditionUniqueKey;
            }
            catch (Exception error)
            {
                ReportExpedition(error);
                return null;
            }
        }
    }

    /// <summary>Logs only the first failure to name the active expedition.</summary>
    private static void ReportExpedition(Exception error)
    {
        // After the first report this flag stays set for the session, so later failures of either
        // expedition lookup are silent.
        if (_expeditionReported)
        {
            return;
        }
        _expeditionReported = true;
        Plugin.Logger.ErrorOnce(
            "core-game-could-not-name-active-expedition",
            $"The game could not name the active expedition: {error}");
    }

    /// <summary>Whether the built level lists the dimension; live data, so a level change is seen.</summary>
    public static bool HasDimension(int dimension) =>
        dimension >= 0 && dimension < MaxDimensions && (_dimensions & (1UL << dimension)) != 0;

    /// <summary>The course node under a position: the preferred dimension first, then every other dimension
    /// the level lists. The dimension the node was found in is returned too.</summary>
    public static bool CourseNodeAt(
        Vector3 position,
        float sample,
        out AIGraph.AIG_CourseNode? node,
        out int dimension,
        int preferredDimension = -1)
    {
        // The preferred dimension is tried only when the level lists it; the default of -1 never
        // passes HasDimension, so that lookup is skipped.
        if (HasDimension(preferredDimension) && Try(preferredDimension, position, sample, out node) && node != null)
        {
            dimension = preferredDimension;
            return true;
        }
        // Dimension slots are probed in index order up to 21, skipping the preferred one already
        // tried, and the first slot that returns a node wins.
        for (int slot = 0; slot < Math.Min(21, MaxDimensions); slot++)
        {
            if (slot == preferredDimension || !HasDimension(slot) || !Try(slot, position, sample, out node))
            {
                continue;
            }
            if (node == null)
            {
                continue;
            }
            dimension = slot;
            return true;
        }
        node = null;
        dimension = -1;
        return false;
    }

    /// <summary>The course node in one dimension.</summary>
    public static bool CourseNodeIn(
        int dimension,
        Vector3 position,
        float sample,
        out AIGraph.AIG_CourseNode? node) => Try(dimension, position, sample, out node);

    /// <summary>World geometry straight below a point within the distance, triggers ignored.</summary>
    public static bool FloorBelow(Vector3 from, float distance, out RaycastHit hit) =>
        Physics.Raycast(from, Vec.Down, out hit, distance, LayerManager.MASK_WORLD, QueryTriggerInteraction.Ignore) &&
        hit.collider != null && !hit.collider.isTrigger;

    /// <summary>A downward ray against the given layer mask.</summary>
    public static bool GroundRay(Vector3 from, float distance, int mask, out RaycastHit hit) =>
        Physics.Raycast(from, Vec.Down, out hit, distance, mask);

    private static bool Try(int dimension, Vector3 position, float sample, out AIGraph.AIG_CourseNode? node)
    {
        // A node that Il2Cpp has already collected counts as not found, so callers never receive a
        // dead wrapper.
        if (AIGraph.AIG_CourseNode.TryGetCourseNode((eDimensionIndex)dimension, position, sample, out AIGraph.AIG_CourseNode found) &&
            found != null && !found.WasCollected)
        {
            node = found;
            return true;
        }
        node = null;
        return false;
    }

    /// <summary>What generation made of the expedition: the game's own checksums plus zones, areas, doors,
    /// terminals, containers, generators and items, hashed per kind.</summary>
    public static GenerationFingerprint? Fingerprint()
    {
        GenerationFingerprint? result = null;
        // Runs every step at once; the loop body is empty because the steps only yield progress
        // labels and the result arrives through the callback.
        foreach (string _ in FingerprintSteps(found => result = found))
        {
            // Drained in one go.
        }
        return result;
    }

    /// <summary>The fingerprint as its steps: each scan of the scene is its own step, and <c>done</c> is
    /// handed the result at the end.</summary>
    public static IEnumerable<string> FingerprintSteps(Action<GenerationFingerprint?> done)
    {
        // With no built floor the callback is still called, with null, so a caller waiting on done
        // always hears back.
        var floor = LevelGeneration.Builder.CurrentFloor;
        if (floor == null)
        {
            done(null);
            yield break;
        }
        var lines = new Dictionary<string, IReadOnlyList<string>>();

        var zoneLines = new List<string>();
        var areaLines = new List<string>();
        foreach (var zone in floor.allZones!)
        {
            if (zone == null)
            {
                continue;
            }
            int areaCount = zone.m_areas?.Count ?? 0;
            zoneLines.Add(string.Join("|", zone.ID, (int)zone.DimensionIndex, (int)zone.LocalIndex,
                zone.AliasName, areaCount, Cm(zone.CenterPosition)));
            for (int index = 0; index < areaCount; index++)
            {
                var area = zone.m_areas![index];
                if (area == null)
                {
                    continue;
                }
                areaLines.Add(string.Join("|", zone.ID, index, area.m_geoArea,
                    area.m_geomorph != null ? area.m_geomorph.name : "", (int)area.m_size,
                    area.m_gates?.Count ?? 0, area.m_enemySpawnPoints?.Count ?? 0, Cm(area.Position)));
            }
        }
        lines["zones"] = Sorted(zoneLines);
        lines["areas"] = Sorted(areaLines);
        yield return "zones";

        // Each scene-wide search is costly, so each is a step of its own.
        var security = Describe<LG_SecurityDoor>("security").ToList();
        yield return "security-doors";
        var weak = Describe<LG_WeakDoor>("weak").ToList();
        yield return "weak-doors";
        // Security and weak doors are hashed together as one "doors" section, each line tagged
        // with its own label.
        lines["doors"] = Sorted(security.Concat(weak));
        lines["terminals"] = Sorted(Describe<LG_ComputerTerminal>("terminal").ToList());
        yield return "terminals";
        lines["containers"] = Sorted(Describe<LG_ResourceContainer_Storage>("container").ToList());
        yield return "containers";
        lines["generators"] = Sorted(Describe<LG_PowerGenerator_Core>("generator").ToList());
        yield return "generators";
        lines["items"] = Sorted(Describe<ItemInLevel>("item").ToList());
        yield return "items";

        var combined = LevelGeneration.Builder.CombinedCheckSum;
        // A missing combined checksum counts as zero, as does an expedition checksum that could
        // not be read, so the native section still hashes.
        ulong native = combined != null ? combined.Checksum : 0UL;
        uint expeditionChecksum = 0;
        try
        {
            expeditionChecksum = LevelGeneration.Builder.LevelGenExpedition?.GetChecksum() ?? 0;
        }
        catch (Exception error)
        {
            Plugin.Logger.ErrorOnce(
                "core-reading-expedition-checksum-failed-counts-as",
                $"Reading the expedition checksum failed; it counts as zero in the level fingerprint: {error}");
        }

        var sections = new Dictionary<string, string>
        {
            ["native"] = new Fingerprint().Add("combined", native)
                .Add("expedition", (long)expeditionChecksum).Hex(),
        };
        foreach ((string kind, var selected) in lines)
        {
            var section = new Fingerprint();
            foreach (string line in selected)
            {
                section.Add(kind, line);
            }
            sections[kind] = section.Hex();
        }
        var whole = new Fingerprint();
        // Sections are combined in ordinal key order, so the whole hash does not depend on the
        // dictionary's enumeration order and matches across machines.
        foreach (string kind in sections.Keys.OrderBy(k => k, StringComparer.Ordinal))
        {
            whole.Add(kind, sections[kind]);
        }
        done(new GenerationFingerprint
        {
            Whole = whole.Hex(),
            Sections = sections,
            Lines = lines,
            NativeChecksum = native,
            ExpeditionChecksum = expeditionChecksum,
        });
    }

    /// <summary>
    /// Lines are sorted ordinally before hashing, so the order the scene search returns objects in
    /// does not change any section hash.
    /// </summary>
    private static IReadOnlyList<string> Sorted(IEnumerable<string> lines)
    {
        var sorted = lines.ToList();
        sorted.Sort(StringComparer.Ordinal);
        return sorted;
    }

    /// <summary>
    /// Positions are written as whole centimetres with the invariant culture: for example (1.234,
    /// 0.5, -2) becomes "123,50,-200". Rounding hides float noise below half a centimetre, and the
    /// fixed culture keeps the decimal format the same on every machine.
    /// </summary>
    private static string Cm(Vector3 v) => $"{Math.Round(v.x * 100f).ToString(CultureInfo.InvariantCulture)},{Math.Round(v.y * 100f).ToString(CultureInfo.InvariantCulture)},{Math.Round(v.z * 100f).ToString(CultureInfo.InvariantCulture)}";

    private static IEnumerable<string> Describe<T>(string label)
        where T : UnityEngine.Component
    {
        foreach (var component in UnityEngine.Object.FindObjectsOfType<T>())
        {
            if (component == null)
            {
                continue;
            }
            yield return $"{label}|{component.gameObject.name}|{Cm(component.transform.position)}";
        }
    }

    /// <summary>Nearest point the nav mesh covers within reach, or false and the point unchanged.</summary>
    public static bool TrySnap(Vector3 position, float reach, out Vector3 snapped)
    {
        bool found = NavMesh.SamplePosition(position, out NavMeshHit hit, reach, NavMesh.AllAreas);
        snapped = found ? hit.position : position;
        return found;
    }

    private const int RouteBuffer = 64;

    /// <summary>
    /// Shared corner buffer, allocated once so routing makes no new array per call; its length is
    /// the cap on corners a route may have.
    /// </summary>
    private static readonly Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3> PathCorners = new(RouteBuffer);
    private static NavMeshPath? _path;

    /// <summary>How far a stand spot is snapped onto the nav mesh.</summary>
    public const float SampleReach = 0.6f;

    private const float RouteSampleRadius = 2f;
    private const float MoveLineHeight = 1f;

    /// <summary>The highest a sight line starts above the floor point it is cast from.</summary>
    private const float LookHeight = 2f;

    /// <summary>A route from one point to another, both snapped onto the nav mesh: the corners after the
    /// start are written to <paramref name="corners"/>. False when no complete path exists, the route is
    /// longer than <paramref name="maxLength"/>, or it does not fit. The path object is kept from call to
    /// call.</summary>
    public static bool TryRoute(Vector3 from, Vector3 to, float maxLength, Span<Vector3> corners, out int count)
    {
        count = 0;
        if (!TrySnap(from, RouteSampleRadius, out Vector3 start) || !TrySnap(to, RouteSampleRadius, out Vector3 end))
        {
            return false;
        }
        // One NavMeshPath is created on first use and reused on later calls, so this method and
        // its result buffers are shared state and are not meant for overlapping callers.
        _path ??= new NavMeshPath();
        if (!NavMesh.CalculatePath(start, end, NavMesh.AllAreas, _path) ||
            _path.status != NavMeshPathStatus.PathComplete)
        {
            return false;
        }
        int answered = _path.GetCornersNonAlloc(PathCorners);
        // An answer that fills the buffer may have outgrown it.
        if (answered >= PathCorners.Length)
        {
            return false;
        }
        float length = 0;
        for (int i = 1; i < answered; i++)
        {
            length += Vec.Length(PathCorners[i] - PathCorners[i - 1]);
            // Length is summed corner by corner, so the route is refused as soon as the running
            // total passes maxLength, before any further corners are copied.
            if (length > maxLength || i > corners.Length)
            {
                return false;
            }
            // Only the corners after the start are copied, so corners[i - 1] holds path corner i.
            // A route needs at most corners.Length + 1 path corners; checking i > corners.Length
            // before the write keeps the write inside the span.
            corners[i - 1] = PathCorners[i];
        }
        // A path of one corner (start and end the same) gives zero corners written and still
        // returns true; Math.Max keeps the count at zero if nothing was answered.
        count = Math.Max(0, answered - 1);
        return true;
    }

    /// <summary>How high a ray may rise from a point: the full <paramref name="lift"/> with nothing
    /// overhead, otherwise just below the world geometry above, never lower than <paramref name="min"/>.</summary>
    public static float LiftUnderRoof(Vector3 point, float lift, float min)
    {
        const float roofClearance = 0.15f;
        if (!Physics.Raycast(point + Vec.Up * 0.1f, Vec.Up, out RaycastHit roof, lift,
            LayerManager.MASK_WORLD, QueryTriggerInteraction.Ignore))
        {
            return lift;
        }
        // The result stays 0.15 below the roof hit but never drops under min, even when the roof
        // is lower than that. The upward ray starts 0.1 above the point so geometry at floor level
        // is not hit.
        return Mathf.Max(min, roof.point.y - point.y - roofClearance);
    }

    /// <summary>Line of sight from a floor point, lifted as far as the roof allows, to an aim point,
    /// against world geometry.</summary>
    public static bool HasSight(Vector3 floorPoint, Vector3 aim)
    {
        // A sight line is cast from at most 2 units up, and from no less than 0.2 units up under a
        // low roof.
        float lift = LiftUnderRoof(floorPoint, LookHeight, 0.2f);
        return !Physics.Linecast(
            floorPoint + Vec.Up * lift, aim,
            LayerManager.MASK_WORLD, QueryTriggerInteraction.Ignore);
    }

    public static bool Blocked(Vector3 from, Vector3 to) => Physics.Linecast(
        from + Vec.Up * MoveLineHeight,
        to + Vec.Up * MoveLineHeight,
        LayerManager.MASK_WORLD, QueryTriggerInteraction.Ignore);

    /// <summary>The player in the level with the lookup, or null.</summary>
    public static Player.PlayerAgent? PlayerByLookup(ulong lookup) =>
        PlayerByLookup(lookup, out _);

    /// <summary>The player in the level with the lookup and its index in the level's player list, or null
    /// and -1.</summary>
    public static Player.PlayerAgent? PlayerByLookup(ulong lookup, out int index)
    {
        var agents = Player.PlayerManager.PlayerAgentsInLevel;
        index = agents == null ? -1 : RosterSearch.IndexOf<Il2CppSystem.Collections.Generic.List<Player.PlayerAgent>>(
            agents.Count, agents, (list, i) => LookupOf(list[i]), lookup);
        // A negative index from the search means no match, and the agent list is only indexed when
        // it exists.
        return index >= 0 ? agents![index] : null;
    }

    /// <summary>Whether this agent is the player at the lookup; a lookup of zero matches nobody.</summary>
    public static bool IsPlayer(Player.PlayerAgent? agent, ulong lookup) =>
        lookup != 0 && LookupOf(agent) == lookup;

    private static ulong LookupOf(Player.PlayerAgent? agent) =>
        agent == null || agent.WasCollected || agent.Owner == null ? 0 : agent.Owner.Lookup;

    /// <summary>The level this session is inside and the three seeds it was generated from.</summary>
    public static bool TryCurrentLevel(out LevelId id, out LevelSeeds seeds)
    {
        id = default;
        seeds = default;
        try {
            if (!TryActiveExpedition(out uint rundownId, out int tier, out int index))
            {
                return false;
            }
            var active = RundownManager.ActiveExpedition;
            if (active == null)
            {
                return false;
            }
            var host = LevelGeneration.Builder.HostIDSeedRandom;
            var session = LevelGeneration.Builder.SessionSeedRandom;
            // Live seed randoms are preferred; the build seed is cast to int to match the
            // stored-seed form used in the else branch.
            if (host != null && session != null)
            {
                seeds = new LevelSeeds(
                    (int)LevelGeneration.Builder.BuildSeed, host.Seed, session.Seed);
            }
            else
            {
                // No seed randoms yet: the expedition's stored seeds.
                if (active.Seeds == null)
                {
                    return false;
                }
                active.GetSeeds(out int hostId, out int sessionId);
                seeds = new LevelSeeds(active.Seeds.BuildSeed, hostId, sessionId);
            }
            id = new LevelId(rundownId, tier, index);
            // Reaching this point with seeds read still returns false when the id itself is not
            // valid.
            return id.IsValid;
        } catch (Exception) {
            id = default;
            seeds = default;
            return false;
        }
    }

    /// <summary>Every enabled expedition of the active rundowns, with its floor name ("R6D1") when the
    /// prefix and number read like one, else an empty name.</summary>
    public static List<(LevelId Id, string Floor)> Expeditions()
    {
        var result = new List<(LevelId, string)>();
        var rundownIds = Globals.Global.ActiveRundownIds;
        if (rundownIds == null)
        {
            return result;
        }
        foreach (uint rundownId in rundownIds)
        {
            var rundown = GameData.GameDataBlockBase<GameData.RundownDataBlock>.GetBlock(rundownId);
            if (rundown == null)
            {
                continue;
            }
            var tiers = new[] { rundown.TierA, rundown.TierB, rundown.TierC, rundown.TierD, rundown.TierE };
            for (int t = 0; t < tiers.Length; t++)
            {
                var tier = tiers[t];
                if (tier == null)
                {
                    continue;
                }
                for (int i = 0; i < tier.Count; i++)
                {
                    var expedition = tier[i];
                    // Disabled expeditions and those with no level layout are left out, so they
                    // can never be found by name.
                    if (expedition == null || !expedition.Enabled || expedition.LevelLayoutData == 0)
                    {
                        continue;
                    }
                    string prefixed = (expedition.Descriptive?.Prefix ?? "")
                        + (expedition.Descriptive != null && expedition.Descriptive.SkipExpNumberInName
                           ? "" : (i + 1).ToString(CultureInfo.InvariantCulture));
                    // A floor name needs "R", a digit and the tier letter, where tier index 0 is
                    // 'A'; for example "R6D1" in tier D (t = 3). Anything else gets an empty name,
                    // and TryFindLevel cannot match an empty name.
                    string floor = prefixed.Length >= 4 && prefixed[0] == 'R' && char.IsDigit(prefixed[1])
                        && prefixed.Contains((char)('A' + t))
                        ? prefixed
                        : "";
                    // The tier is stored from 1 (A = 1) while the expedition index stays
                    // zero-based.
                    result.Add((new LevelId(rundownId, t + 1, i), floor));
                }
            }
        }
        return result;
    }

    /// <summary>A level by its floor name ("R6D1"): case-insensitive, the first match; false when no
    /// expedition goes by that name.</summary>
    public static bool TryFindLevel(string label, out LevelId id)
    {
        id = default;
        if (string.IsNullOrWhiteSpace(label))
        {
            return false;
        }
        foreach ((var level, string floor) in Expeditions())
        {
            // The first expedition in rundown, tier and index order whose name matches is taken.
            if (string.Equals(floor, label.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                id = level;
                return true;
            }
        }
        return false;
    }

    private const float SightHeight = 1f;
    private const float CapsuleRadius = 0.3f;
    private const float CapsuleLow = 0.45f;
    private const float CapsuleHigh = 1.45f;
    private const float FloorProbe = 1f;
    private const float MaxStep = 1.2f;

    /// <summary>The first offset around <paramref name="origin"/> that snaps onto the nav mesh within a
    /// step's height, leaves a capsule clear and can be seen from the origin along a straight line.
    /// <c>tried</c> counts the offsets asked.</summary>
    public static bool FindStandSpot(
        Vector3 origin,
        float yaw,
        float clearance,
        bool preferBehind,
        out Vector3 spot,
        out int tried)
    {
        int mask = LayerManager.MASK_WORLD;
        tried = 0;
        while (tried < StandSpots.Count)
        {
            StandSpots.Offset(tried, yaw, clearance, preferBehind, out float x, out float z);
            var guess = origin + new Vector3(x, 0, z);
            // A snapped point more than a step's height (1.2) above or below the origin is
            // rejected, so a spot on another floor is not used.
            if (TrySnap(guess, SampleReach, out Vector3 onMesh) && Mathf.Abs(onMesh.y - origin.y) <= MaxStep)
            {
                // Onto the floor the mesh point may miss by a step's height: straight down from just
                // above it, the floor the feet would actually stand on.
                if (Physics.Raycast(
                    onMesh + Vec.Up * MoveLineHeight, Vec.Down, out RaycastHit ground,
                    MoveLineHeight + FloorProbe, mask, QueryTriggerInteraction.Ignore))
                {
                    onMesh = ground.point;
                }
                // The capsule spans 0.45 to 1.45 above the feet with radius 0.3, so low geometry
                // under 0.45 does not block a spot. The line test is made at the same one-unit
                // height as Blocked.
                if (!Physics.CheckCapsule(
                    onMesh + Vec.Up * CapsuleLow, onMesh + Vec.Up * CapsuleHigh,
                    CapsuleRadius, mask, QueryTriggerInteraction.Ignore) &&
                    !Physics.Linecast(
                        origin + Vec.Up * MoveLineHeight,
                        onMesh + Vec.Up * MoveLineHeight,
                        mask, QueryTriggerInteraction.Ignore))
                {
                    spot = onMesh;
                    return true;
                }
            }
            tried++;
        }
        // When no offset works, spot falls back to the origin and tried equals StandSpots.Count.
        spot = origin;
        return false;
    }

    /// <summary>Records which dimensions the built level lists.</summary>
    internal static void ReadDimensions()
    {
        ulong present = 0;
        var floor = LevelGeneration.Builder.CurrentFloor;
        var dimensions = floor == null || floor.WasCollected ? null : floor.m_dimensions;
        if (dimensions != null)
        {
            foreach (var dimension in dimensions)
            {
                if (dimension == null || dimension.WasCollected)
                {
                    continue;
                }
                int slot = (int)dimension.DimensionIndex;
                // Only slots 0..63 fit in the 64-bit mask; any other index is dropped and will
                // read as absent.
                if (slot >= 0 && slot < MaxDimensions)
                {
                    present |= 1UL << slot;
                }
            }
        }
        SetDimensions(present);
        // An empty mask makes every CourseNodeAt lookup fail, so it is logged each time the
        // dimensions are read.
        if (present == 0)
        {
            Plugin.Logger.Error(
                "core-built-level-lists-no-dimension-lg",
                "The built level lists no dimension (LG_Floor.m_dimensions); course node lookups find nothing in this level.");
        }
    }

    /// <summary>A zone of the built level by dimension, layer and local index.</summary>
    public static bool TryZone(int dimension, int layer, int localIndex, out LG_Zone? zone)
    {
        zone = null;
        var floor = LevelGeneration.Builder.CurrentFloor;
        // Negative values are rejected before they are cast to the game's enums.
        if (floor == null || floor.WasCollected || dimension < 0 || layer < 0 || localIndex < 0)
        {
            return false;
        }
        if (!floor.TryGetZoneByLocalIndex(
                (eDimensionIndex)dimension, (LG_LayerType)layer, (GameData.eLocalZoneIndex)localIndex,
                out LG_Zone found) ||
            found == null || found.WasCollected)
        {
            return false;
        }
        zone = found;
        return true;
    }

    public static int AreaCount(LG_Zone zone) => zone.m_areas?.Count ?? 0;

    /// <summary>Where the course node of a zone's area lies.</summary>
    public static bool TryAreaCentre(LG_Zone zone, int index, out Vector3 centre)
    {
        centre = default;
        var areas = zone.m_areas;
        if (areas == null || index < 0 || index >= areas.Count)
        {
            return false;
        }
        var node = areas[index]?.m_courseNode;
        if (node == null || node.WasCollected)
        {
            return false;
        }
        centre = node.Position;
        return true;
    }
}

/// <summary>What generation made of the level: the game's own whole-level checksums plus per-kind and
/// whole hashes a tool compares between machines.</summary>
public sealed class GenerationFingerprint
{
    public string Whole { get; init; } = "";
    public IReadOnlyDictionary<string, string> Sections { get; init; } = new Dictionary<string, string>();
    /// <summary>The sorted lines each kind's hash was built from, for a tool that needs the detail.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<string>> Lines { get; init; } =
        new Dictionary<string, IReadOnlyList<string>>();
    public ulong NativeChecksum { get; init; }
    public uint ExpeditionChecksum { get; init; }
}

/// <summary>One marker spawn a handler is judging, with the randoms it was given.</summary>
public sealed class MarkerSpawn
{
    public MarkerSpawn(
        LG_MarkerSpawner marker, GameData.ExpeditionFunction function,
        float randomSel, float randomRot, float randomRotNoise)
    {
        Marker = marker;
        Function = function;
        RandomSel = randomSel;
        RandomRot = randomRot;
        RandomRotNoise = randomRotNoise;
    }

    public LG_MarkerSpawner Marker { get; }
    public GameData.ExpeditionFunction Function { get; }
    public float RandomSel { get; }
    public float RandomRot { get; }
    public float RandomRotNoise { get; }
    /// <summary>Whether a game function spawn ran.</summary>
    public bool FunctionWasSpawned { get; internal set; }
    public UnityEngine.GameObject? SpawnedObject { get; internal set; }
    public bool Result { get; internal set; }
}

/// <summary>A prefab spawner's build; <see cref="Built"/> is the object it made.</summary>
public sealed class PrefabBuild
{
    public PrefabBuild(LevelGeneration.LG_PrefabSpawner spawner) => Spawner = spawner;

    public LevelGeneration.LG_PrefabSpawner Spawner { get; }
    public UnityEngine.GameObject? Built { get; internal set; }
}

/// <summary>A survival wave about to start, with the settings a handler may change.</summary>
public sealed class SurvivalWaveStart
{
    public SurvivalWaveStart(
        AIGraph.AIG_CourseNode? refNode, uint settingsId, uint populationDataId,
        global::SurvivalWaveSpawnType spawnType, float spawnDelay, float areaDistance,
        UnityEngine.Vector3 position, bool playScreamOnSpawn, bool customSpawnDirection,
        UnityEngine.Vector3 spawnDirection, string? worldEventFilter)
    {
        RefNode = refNode;
        SettingsId = settingsId;
        PopulationDataId = populationDataId;
        SpawnType = spawnType;
        SpawnDelay = spawnDelay;
        AreaDistance = areaDistance;
        Position = position;
        PlayScreamOnSpawn = playScreamOnSpawn;
        CustomSpawnDirection = customSpawnDirection;
        SpawnDirection = spawnDirection;
        WorldEventFilter = worldEventFilter;
    }

    public AIGraph.AIG_CourseNode? RefNode { get; set; }
    public uint SettingsId { get; }
    public uint PopulationDataId { get; }
    public global::SurvivalWaveSpawnType SpawnType { get; set; }
    public float SpawnDelay { get; }
    public float AreaDistance { get; }
    public UnityEngine.Vector3 Position { get; set; }
    public bool PlayScreamOnSpawn { get; }
    public bool CustomSpawnDirection { get; }
    public UnityEngine.Vector3 SpawnDirection { get; }
    public string? WorldEventFilter { get; set; }
    /// <summary>Whether a handler refused the wave.</summary>
    public bool Refused { get; private set; }

    /// <summary>Refuses the wave.</summary>
    public void Refuse() => Refused = true;
    /// <summary>Whether the wave started.</summary>
    public bool Result { get; internal set; }
}

/// <summary>Whether the expedition counts as failed: the native judgement and the result handlers
/// settle on.</summary>
public sealed class ExpeditionFailedCheck
{
    /// <summary>The native judgement.</summary>
    public bool Native { get; internal set; }
    public bool Result { get; set; }
    /// <summary>
    /// One shared instance is reused across checks, so its values hold from the last check and are
    /// not fresh per call.
    /// </summary>
    internal static readonly ExpeditionFailedCheck Shared = new();
}

/// <summary>Whether the expedition counts as succeeded.</summary>
public sealed class ExpeditionSuccessResult
{
    public bool Result { get; internal set; }
    internal static readonly ExpeditionSuccessResult Shared = new();
}

/// <summary>Runs the level cleanup hooks: Before at the prefix, After when the body returned, Faulted
/// from the finalizer when it threw.</summary>
[HarmonyPatch(typeof(LevelGeneration.Builder), nameof(LevelGeneration.Builder.OnLevelCleanup))]
internal static class LevelCleanupHook
{
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Before()
    {
        GameHooks.LevelCleanup.RunBefore(default);
    }

    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void After(bool __runOriginal)
    {
        // This receives whether the original body ran, so handlers can tell when an earlier prefix
        // skipped the cleanup.
        GameHooks.LevelCleanup.RunAfter(default, __runOriginal);
    }

    [HarmonyFinalizer]
    [HarmonyPriority(Priority.Last)]
    private static Exception? Faulted(Exception? __exception)
    {
        if (__exception != null)
        {
            GameHooks.LevelCleanup.RunFaulted(default, __exception);
        }
        // The exception is returned unchanged, so the finalizer reports the fault without
        // swallowing it.
        return __exception;
    }
}
