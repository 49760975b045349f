/*
 * Holds shared vector math and the steps that pose a model from the game's body. BodyMath builds
 * rotations from directions. PoseSolver checks links and reaches and marks the links to skip. Its
 * Unframe stores each bone's rest rotation relative to a frame along the bone, so that Correct can
 * rebuild that rotation around the bone's new direction; both calls need the same links. The rest
 * of the code places a limb's middle joint, scales the root's travel, measures limbs and places a
 * held item.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace ForgeVisual
{
    /// <summary>Three links of a limb: its upper bone, its lower bone and its end.</summary>
    public readonly struct PoseReach
    {
        public PoseReach(int upper, int lower, int end) {
            Upper = upper;
            Lower = lower;
            End = end;
        }
        public int Upper { get; }
        public int Lower { get; }
        public int End { get; }
    }

    internal static class BodyMath
    {
        /// <summary>
        /// Z runs along forward and Y as near to up as forward allows, and the matrix rows are the
        /// new axes. A zero forward gives identity; an up parallel to forward is replaced by world
        /// Y, or by world X when forward is near vertical.
        /// </summary>
        internal static Quaternion LookRotation(Vector3 forward, Vector3 up) {
            if (forward.LengthSquared() < 1e-12f)
                return Quaternion.Identity;
            Vector3 z = Vector3.Normalize(forward);
            Vector3 x = Vector3.Cross(up, z);
            if (x.LengthSquared() < 1e-12f)
                x = Vector3.Cross(Math.Abs(z.Y) < 0.99f ? Vector3.UnitY : Vector3.UnitX, z);
            x = Vector3.Normalize(x);
            Vector3 y = Vector3.Cross(z, x);
            return Quaternion.Normalize(Quaternion.CreateFromRotationMatrix(new Matrix4x4(
                x.X, x.Y, x.Z, 0f,
                y.X, y.Y, y.Z, 0f,
                z.X, z.Y, z.Z, 0f,
                0f, 0f, 0f, 1f)));
        }

        /// <summary>
        /// Gives the shortest rotation between the two directions: (a × b, 1 + a·b), normalised,
        /// turns by the whole angle, so X onto Y gives (0, 0, 1, 1) normalised, 90° about Z. Nearly
        /// equal directions give identity, and nearly opposite ones give a half turn about an axis
        /// square to a, since a × b vanishes there.
        /// </summary>
        internal static Quaternion FromTo(Vector3 from, Vector3 to) {
            if (from.LengthSquared() < 1e-12f || to.LengthSquared() < 1e-12f)
                return Quaternion.Identity;
            Vector3 a = Vector3.Normalize(from);
            Vector3 b = Vector3.Normalize(to);
            float dot = Vector3.Dot(a, b);
            if (dot >= 0.999999f)
                return Quaternion.Identity;
            if (dot <= -0.999999f) {
                Vector3 axis = Vector3.Cross(Vector3.UnitX, a);
                if (axis.LengthSquared() < 1e-6f)
                    axis = Vector3.Cross(Vector3.UnitY, a);
                return Quaternion.CreateFromAxisAngle(Vector3.Normalize(axis), MathF.PI);
            }
            return Quaternion.Normalize(new Quaternion(Vector3.Cross(a, b), 1f + dot));
        }

        internal static Vector3 Rotate(Quaternion q, Vector3 v) {
            return Vector3.Transform(v, q);
        }

        /// <summary>A skeleton's facing, from its two upper arms and its hips.</summary>
        internal static Quaternion SkeletonFrame(Vector3 leftArm, Vector3 rightArm, Vector3 hips) {
            // forward is square both to the line between the arms and to the line from the hips up
            // to the shoulders; up is then rebuilt so that the three axes are square.
            Vector3 across = Vector3.Normalize(rightArm - leftArm);
            Vector3 up = (leftArm + rightArm) * 0.5f - hips;
            Vector3 forward = Vector3.Normalize(Vector3.Cross(across, up));
            up = Vector3.Cross(forward, across);
            return LookRotation(forward, up);
        }

        /// <summary>A frame whose forward runs along a bone.</summary>
        internal static Quaternion BoneFrame(Vector3 along) {
            // The helper up is world Z unless the bone lies within about 37° of the Z axis, and
            // then it is world Y, so up is never near the bone's line.
            if (along.LengthSquared() < 1e-8f)
                return Quaternion.Identity;
            along = Vector3.Normalize(along);
            return LookRotation(along, Math.Abs(Vector3.Dot(along, Vector3.UnitZ)) > 0.8f ? Vector3.UnitY : Vector3.UnitZ);
        }
    }

    internal static class PoseSolver
    {
        /// <summary>
        /// Returns the first problem or null. The second pass runs only once every index is known
        /// to be in range, and it lets a required link point only at required ones.
        /// </summary>
        internal static string Validate(IReadOnlyList<PoseLink> links) {
            if (links == null || links.Count == 0)
                return "no links";

            for (int i = 0; i < links.Count; i++) {
                PoseLink link = links[i];
                if (string.IsNullOrEmpty(link.Model))
                    return $"link {i} names no model bone";
                if (link.Toward >= 0 && link.From >= 0)
                    return $"link {i} ({link.Model}) has both a toward and a from";
                if (link.Toward == i || link.From == i)
                    return $"link {i} ({link.Model}) points at itself";
                if (link.Toward >= links.Count || link.From >= links.Count || link.Toward < -1 || link.From < -1)
                    return $"link {i} ({link.Model}) points outside the {links.Count} links";
                for (int j = 0; j < i; j++) {
                    if (links[j].Model == link.Model)
                        return $"model bone {link.Model} is listed twice";
                }
            }

            for (int i = 0; i < links.Count; i++) {
                PoseLink link = links[i];
                if (link.Optional)
                    continue;
                if ((link.Toward >= 0 && links[link.Toward].Optional) || (link.From >= 0 && links[link.From].Optional))
                    return $"link {i} ({link.Model}) is not optional but points at an optional link";
            }
            return null;
        }

        /// <summary>The absent links, and every optional link that points at one of them.</summary>
        internal static bool[] Skipped(IReadOnlyList<PoseLink> links, bool[] absent) {
            // Passes repeat until nothing changes, since a link may point at one that is marked
            // later in the same pass; required links are never added.
            var skip = (bool[])absent.Clone();
            bool changed = true;
            while (changed) {
                changed = false;
                for (int i = 0; i < skip.Length; i++) {
                    PoseLink link = links[i];
                    if (skip[i] || !link.Optional)
                        continue;
                    if ((link.Toward >= 0 && skip[link.Toward]) || (link.From >= 0 && skip[link.From])) {
                        skip[i] = true;
                        changed = true;
                    }
                }
            }
            return skip;
        }

        internal static Quaternion[] Unframe(IReadOnlyList<PoseLink> links, Vector3[] position, Quaternion[] rotation) {
            var unframe = new Quaternion[links.Count];
            for (int i = 0; i < links.Count; i++) {
                PoseLink link = links[i];
                // The rest direction runs toward the Toward link, else away from the From link,
                // else it is zero, where BoneFrame gives identity and the rotation is kept as it
                // is.
                Vector3 along = link.Toward >= 0 ? position[link.Toward] - position[i]
                    : link.From >= 0 ? position[i] - position[link.From]
                    : Vector3.Zero;
                unframe[i] = Quaternion.Inverse(BodyMath.BoneFrame(along)) * rotation[i];
            }
            return unframe;
        }

        internal static Quaternion[] Correct(IReadOnlyList<PoseLink> links, Vector3[] position, Quaternion[] rotation,
            Vector3?[] toward, Quaternion[] unframe) {
            var correction = new Quaternion[links.Count];
            for (int i = 0; i < links.Count; i++) {
                PoseLink link = links[i];
                // toward[i], when set, replaces the Toward link's position as the aim; From links
                // ignore it.
                Vector3 along = Vector3.Zero;
                if (link.Toward >= 0)
                    along = (toward[i] ?? position[link.Toward]) - position[i];
                else if (link.From >= 0)
                    along = position[i] - position[link.From];
                // Rotation times correction gives the rest rotation carried onto the bone's new
                // frame; with no toward given and the same positions and rotations that Unframe
                // had, it is identity.
                correction[i] = Quaternion.Inverse(rotation[i]) * BodyMath.BoneFrame(along) * unframe[i];
            }
            return correction;
        }

        internal static string Ratio(float modelRootHeight, float bodyRootHeight, out float ratio) {
            ratio = 1f;
            // Below 0.1 m it fails and leaves the ratio at 1; otherwise a negative model height
            // counts as zero, and 0.9 over 1.0 gives 0.9.
            if (bodyRootHeight < 0.1f)
                return "the root (hips) stands at " + bodyRootHeight.ToString("0.###") + " m on the body";
            ratio = Math.Max(0f, modelRootHeight) / bodyRootHeight;
            return null;
        }

        internal static List<PoseReach> Reachable(IReadOnlyList<PoseReach> reaches, bool[] skip) {
            var reachable = new List<PoseReach>(reaches.Count);
            foreach (PoseReach reach in reaches) {
                // A reach is kept only when none of its three links is skipped.
                if (!skip[reach.Upper] && !skip[reach.Lower] && !skip[reach.End])
                    reachable.Add(reach);
            }
            return reachable;
        }

        internal static float LimbScale(Vector3 modelUpper, Vector3 modelLower, Vector3 modelEnd,
            Vector3 bodyUpper, Vector3 bodyLower, Vector3 bodyEnd, float fallback) {
            // Returns model length over body length: 0.6 over 0.5 gives 1.2, and either length
            // under 0.0001 gives the fallback.
            float body = (bodyLower - bodyUpper).Length() + (bodyEnd - bodyLower).Length();
            float model = (modelLower - modelUpper).Length() + (modelEnd - modelLower).Length();
            if (!(body < 0.0001f) && !(model < 0.0001f))
                return model / body;
            return fallback;
        }

        internal static string ValidateReach(IReadOnlyList<PoseReach> reaches, int count) {
            for (int i = 0; i < reaches.Count; i++) {
                PoseReach reach = reaches[i];
                // Each index must lie in 0 to count − 1, and the three must differ.
                if (reach.Upper < 0 || reach.Lower < 0 || reach.End < 0
                    || reach.Upper >= count || reach.Lower >= count || reach.End >= count)
                    return $"reach {i} points outside the {count} links";
                if (reach.Upper == reach.Lower || reach.Lower == reach.End || reach.Upper == reach.End)
                    return $"reach {i} needs three different links";
            }
            return null;
        }

        /// <summary>Where the middle joint of a two-bone limb goes to reach a target, bending toward <paramref name="bend"/>.</summary>
        internal static Vector3 Elbow(Vector3 root, Vector3 target, float upper, float lower, Vector3 bend, out Vector3 end) {
            Vector3 toTarget = target - root;
            float distance = toTarget.Length();
            Vector3 direction = distance > 1e-5f ? toTarget / distance : Vector3.UnitY;
            // The reach is clamped 0.0001 inside the range |upper − lower| to upper + lower, so
            // the triangle never flattens, with Max keeping the range valid; end lands on the
            // target when it is in reach, else on the line toward it.
            float shortest = Math.Abs(upper - lower) + 0.0001f;
            float reach = Math.Clamp(distance, shortest, Math.Max(shortest, upper + lower - 0.0001f));
            end = root + direction * reach;

            // The bend hint is made square to the direction, with a side from world Y or X used
            // when the hint is parallel or zero.
            Vector3 side = bend - direction * Vector3.Dot(bend, direction);
            if (side.LengthSquared() < 1e-10f)
                side = Vector3.Cross(direction, Math.Abs(direction.Y) < 0.99f ? Vector3.UnitY : Vector3.UnitX);

            // Law of cosines: along is the elbow's distance along the direction and height its
            // distance out from it. Upper = lower = 1 with reach 1 gives 0.5 and √0.75 ≈ 0.866.
            float along = (upper * upper + reach * reach - lower * lower) / (2f * reach);
            float height = MathF.Sqrt(Math.Max(0f, upper * upper - along * along));
            return root + direction * along + Vector3.Normalize(side) * height;
        }

        internal static Vector3 Root(Vector3 modelRootRest, Vector3 bodyRoot, Vector3 bodyRootRest, float ratio) {
            // The root moves by the body root's travel from its rest, times the ratio: a travel of
            // (0, 0.1, 0) at 0.9 moves it 0.09.
            return modelRootRest + (bodyRoot - bodyRootRest) * ratio;
        }
    }

    internal static class HeldPlacement
    {
        internal static Vector3 Position(Quaternion turn, Vector3 source, Vector3 bodyHand, Vector3 modelHand, float scale) {
            // The source's offset from the body's hand is turned, scaled and added to the model's
            // hand.
            return modelHand + BodyMath.Rotate(turn, source - bodyHand) * scale;
        }
    }
}
