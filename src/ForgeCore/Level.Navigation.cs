using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Player;
using UnityEngine;
using UnityEngine.AI;

namespace ForgeCore;

// NAVIGATION, LINE OF SIGHT AND PLAYERS

public static partial class Level
{
    /// <summary>How far a route's ends may be from a walking surface.</summary>
    const float RouteSampleRadius = 2f;

    /// <summary>The eye height a sight line starts at, above a floor point.</summary>
    const float LookHeight = 2f;

    /// <summary>
    /// A path with this many corners or more is rejected rather than cut short.
    /// </summary>
    const int RouteBuffer = 64;

    /// <summary>One metre above a point, the height a blocking line is drawn at.</summary>
    const float SightHeight = 1f;

    /// <summary>The most a stand spot may differ in height from its origin.</summary>
    const float MaxStep = 1.2f;

    const float CapsuleRadius = 0.3f;
    const float CapsuleLow = 0.45f;
    const float CapsuleHigh = 1.45f;

    static NavMeshPath? _path;
    /// <summary>
    /// TryRoute reuses one path and one corner buffer across calls, so concurrent calls would
    /// overwrite each other.
    /// </summary>
    static readonly Il2CppStructArray<Vector3> PathCorners = new(RouteBuffer);

    // NAVIGATION ON BAKED GROUND

    /// <summary>The agent radius added to the distance to a navmesh edge.</summary>
    public const float NavAgentRadius = 0.5f;

    /// <summary>
    /// How far a point may be from a walking surface to be snapped to it.
    /// </summary>
    public const float SampleReach = 0.6f;

    /// <summary>A spot on a walking surface, or the point unchanged off one.</summary>
    public static bool TrySnap(Vector3 position, float reach, out Vector3 snapped)
    {
        var found = NavMesh.SamplePosition(position, out var hit, reach, NavMesh.AllAreas);
        snapped = found ? hit.position : position;
        return found;
    }

    /// <summary>
    /// The distance from a point on a walking surface to the nearest navmesh edge, in
    /// metres, with the agent allowance on top.
    /// </summary>
    public static bool TryFreeRadius(Vector3 floorPoint, out float radius)
    {
        var found = NavMesh.FindClosestEdge(floorPoint, out var edge, NavMesh.AllAreas);
        radius = found ? edge.distance + NavAgentRadius : 0f;
        return found;
    }

    /// <summary>
    /// The waypoints a script walks between two points on one surface, within a path
    /// length, or nothing where the level divides the two.
    /// </summary>
    /// <remarks>
    /// <para>The path's own points are the corners where its surface turns, walked toward
    /// in order. The corners leave out the start and end at the destination.</para>
    /// </remarks>
    public static bool TryRoute(Vector3 from, Vector3 to, float maxLength, Span<Vector3> corners, out int count)
    {
        count = 0;

        if (!TrySnap(from, RouteSampleRadius, out var start) || !TrySnap(to, RouteSampleRadius, out var end))
            return false;

        _path ??= new NavMeshPath();
        if (!NavMesh.CalculatePath(start, end, NavMesh.AllAreas, _path) ||
            _path.status != NavMeshPathStatus.PathComplete)
        {
            return false;
        }

        var found = _path.GetCornersNonAlloc(PathCorners);
        // A full buffer may mean corners were cut off. For example, found == 64 returns false.
        if (found >= PathCorners.Length) return false;

        float length = 0f;
        // Starting at 1 skips the start corner, so corners[i - 1] holds PathCorners[i]. Three path
        // corners give count 2.
        for (int i = 1; i < found; i++)
        {
            length += Vec.Length(PathCorners[i] - PathCorners[i - 1]);
            // The length is checked before each corner is copied, so an over-long route fails with
            // count 0.
            if (length > maxLength) return false;
            // This stops a write past the caller's span. When it fires, count stays 0 even though
            // the earlier slots were already written.
            if (i > corners.Length) return false;

            corners[i - 1] = PathCorners[i];
        }

        // Max covers found == 0, which would otherwise give -1.
        count = Math.Max(0, found - 1);
        return true;
    }

    /// <summary>
    /// The base lift made no taller than the roof above it, and never below the
    /// given minimum.
    /// </summary>
    public static float LiftUnderRoof(Vector3 point, float lift, float min)
    {
        // Casting from 0.1 above the point keeps the floor it stands on from being hit. The 0.15
        // leaves space under the roof. For example, a roof 1.8 up with lift 2 gives 1.8 - 0.15 =
        // 1.65.
        if (!Physics.Raycast(point + Vec.Up * 0.1f, Vec.Up, out var hit, lift,
            LayerManager.MASK_WORLD, QueryTriggerInteraction.Ignore))
        {
            return lift;
        }

        return Mathf.Max(min, hit.point.y - point.y - 0.15f);
    }

    /// <summary>Whether a sight line at eye height on a floor point has line of sight.</summary>
    public static bool HasSight(Vector3 floorPoint, Vector3 aim)
    {
        // Under a roof lower than about 0.35 the eye height holds at 0.2.
        var eyes = LiftUnderRoof(floorPoint, LookHeight, 0.2f);

        return !Physics.Linecast(
            floorPoint + Vec.Up * eyes,
            aim,
            LayerManager.MASK_WORLD,
            QueryTriggerInteraction.Ignore);
    }

    /// <summary>
    /// Whether world geometry lies between two points, one metre above each.
    /// </summary>
    public static bool Blocked(Vector3 from, Vector3 to)
    {
        return Physics.Linecast(
            from + Vec.Up * SightHeight,
            to + Vec.Up * SightHeight,
            LayerManager.MASK_WORLD,
            QueryTriggerInteraction.Ignore);
    }

    /// <summary>A local player by their lookup, or nothing.</summary>
    public static PlayerAgent? PlayerByLookup(ulong lookup) =>
        PlayerByLookup(lookup, out _);

    /// <summary>A local player by their lookup, with where they are in the level's list.</summary>
    public static PlayerAgent? PlayerByLookup(ulong lookup, out int index)
    {
        var agents = PlayerManager.PlayerAgentsInLevel;

        // A null player list gives -1. A negative index means no player matched.
        index = agents == null ? -1 : RosterSearch.IndexOf(
            agents.Count,
            agents,
            (list, i) => LookupOf(list[i]),
            lookup);

        return index < 0 ? null : agents![index];
    }

    /// <summary>True for a player and false for everything else.</summary>
    public static bool IsPlayer(PlayerAgent? agent, ulong lookup) =>
        lookup != 0UL && LookupOf(agent) == lookup;

    /// <summary>
    /// Zero is what a missing, collected or ownerless agent reads as. IsPlayer therefore refuses
    /// lookup 0 so it never matches such an agent.
    /// </summary>
    static ulong LookupOf(PlayerAgent? agent) =>
        agent == null || agent.WasCollected || agent.Owner == null ? 0UL : agent.Owner.Lookup;

    /// <summary>The level being played and the seeds it was built from.</summary>
    /// <remarks>
    /// <para>The seeds come from the builder where it has them, and from the
    /// expedition's own data otherwise.</para>
    /// </remarks>
    public static bool TryCurrentLevel(out LevelId id, out LevelSeeds seeds)
    {
        id = default;
        seeds = default;

        try
        {
            if (!TryActiveExpedition(out var rundownId, out var tier, out var index))
                return false;

            var expedition = RundownManager.ActiveExpedition;
            if (expedition == null) return false;

            var hostRandom = LevelGeneration.Builder.HostIDSeedRandom;
            var sessionRandom = LevelGeneration.Builder.SessionSeedRandom;

            // The builder's seeds are used only when both randoms exist. Otherwise the
            // expedition's stored seeds are used.
            if (hostRandom != null && sessionRandom != null)
            {
                seeds = new LevelSeeds(
                    (int)LevelGeneration.Builder.BuildSeed,
                    hostRandom.Seed,
                    sessionRandom.Seed);
            }
            else
            {
                if (expedition.Seeds == null) return false;

                expedition.GetSeeds(out var hostSeed, out var runSeed);
                seeds = new LevelSeeds(expedition.Seeds.BuildSeed, hostSeed, runSeed);
            }

            id = new LevelId(rundownId, tier, index);
            // An invalid id returns false even though seeds may already be filled.
            return id.IsValid;
        }
        catch (Exception)
        {
            id = default;
            seeds = default;
            return false;
        }
    }

    /// <summary>The expeditions a level name can stand for, tier-letter names only.</summary>
    public static List<(LevelId Id, string Name)> Expeditions()
    {
        var list = new List<(LevelId Id, string Name)>();

        var rundowns = Globals.Global.ActiveRundownIds;
        if (rundowns == null) return list;

        foreach (var rundownId in rundowns)
        {
            var rundown = GameData.RundownDataBlock.GetBlock(rundownId);
            if (rundown == null) continue;

            // t runs from 0 to 4 for tiers A to E. The LevelId stores t + 1.
            var tiers = new[] { rundown.TierA, rundown.TierB, rundown.TierC, rundown.TierD, rundown.TierE };

            for (int t = 0; t < tiers.Length; t++)
            {
                var tier = tiers[t];
                if (tier == null) continue;

                for (int i = 0; i < tier.Count; i++)
                {
                    var expedition = tier[i];
                    if (expedition == null || !expedition.Enabled || expedition.LevelLayoutData == 0) continue;

                    var prefix = expedition.Descriptive?.Prefix ?? "";
                    var tag = prefix + (expedition.Descriptive is { SkipExpNumberInName: true } ? "" : (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture));
                    // The name is kept only when it has at least four characters, starts with R
                    // and a digit, and contains the tier letter somewhere. For example, prefix
                    // "R2B" at i = 2 in tier B gives "R2B3".
                    var tier_tag = tag.Length >= 4 && tag[0] == 'R' && char.IsDigit(tag[1]) && tag.Contains((char)('A' + t)) ? tag : "";

                    // Expeditions whose names fail that test are still listed, with an empty name.
                    list.Add((new LevelId(rundownId, t + 1, i), tier_tag));
                }
            }
        }

        return list;
    }

    /// <summary>
    /// The level a name stands for, where a name the game gives it is among the
    /// expeditions it is playing.
    /// </summary>
    public static bool TryFindLevel(string label, out LevelId id)
    {
        id = default;
        if (string.IsNullOrWhiteSpace(label)) return false;

        foreach (var (expedition, name) in Expeditions())
        {
            // Only the label is trimmed and case is ignored. The first match in rundown order
            // wins, and empty names can never match because blank labels return early.
            if (string.Equals(name, label.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                id = expedition;
                return true;
            }
        }

        return false;
    }

    /// <summary>A spot on a walking surface near an origin where a body can stand, or nothing.</summary>
    /// <remarks>
    /// <para>A candidate is snapped to the navmesh, kept within <see cref="MaxStep"/> of the
    /// origin's height, set on the world floor below it, and taken only where a body fits
    /// and the origin sees it.</para>
    /// </remarks>
    public static bool FindStandSpot(Vector3 origin, float yaw, float clearance, bool preferBehind, out Vector3 spot, out int tried)
    {
        int walkingLayers = LayerManager.MASK_WORLD;

        // On failure, tried equals StandSpots.Count.
        for (tried = 0; tried < StandSpots.Count; tried++)
        {
            StandSpots.Offset(tried, yaw, clearance, preferBehind, out var right, out var forward);

            if (!TrySnap(origin + new Vector3(right, 0, forward), SampleReach, out var point))
                continue;

            // The height step is judged on the navmesh height, before the point is moved onto the
            // world floor.
            if (Mathf.Abs(point.y - origin.y) > MaxStep) continue;

            // If the ray finds no floor, the navmesh point is kept as it is.
            if (Physics.Raycast(point + Vec.Up * 1f, Vec.Down, out var onFloor, 2f, walkingLayers,
                    QueryTriggerInteraction.Ignore))
            {
                point = onFloor.point;
            }

            // The capsule runs from 0.15 to 1.75 above the point, so the floor under it does not
            // count as blocking.
            if (Physics.CheckCapsule(point + Vec.Up * CapsuleLow, point + Vec.Up * CapsuleHigh, CapsuleRadius,
                    walkingLayers, QueryTriggerInteraction.Ignore))
            {
                continue;
            }

            if (Physics.Linecast(origin + Vec.Up * SightHeight, point + Vec.Up * SightHeight, walkingLayers,
                    QueryTriggerInteraction.Ignore))
            {
                continue;
            }

            spot = point;
            return true;
        }

        // On failure, spot is the origin.
        spot = origin;
        return false;
    }
}
