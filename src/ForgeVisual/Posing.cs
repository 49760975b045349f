using System;
using System.Collections.Generic;
using System.Numerics;

namespace ForgeVisual
{
    /// <summary>
    /// What to do with a model's bone: which of the game's bones drives it,
    /// and which other linked model bone it is aimed at or away from.
    /// </summary>
    public readonly struct PoseLink
    {
        public PoseLink(string model, BodyBone body,
            int toward = -1, int from = -1,
            BodyBone? bodyAlt = null, BodyBone? towardBody = null, BodyBone? towardBodyAlt = null,
            bool optional = false) {
            Optional = optional;
            Model = model ?? throw new ArgumentNullException(nameof(model));
            Body = body;
            Toward = toward;
            From = from;
            BodyAlt = bodyAlt;
            TowardBody = towardBody;
            TowardBodyAlt = towardBodyAlt;
        }

        public string Model { get; }
        public BodyBone Body { get; }

        public BodyBone? BodyAlt { get; }

        /// <summary>The linked model bone aimed at.</summary>
        public int Toward { get; }
        /// <summary>Or the linked model bone pointed away from.</summary>
        public int From { get; }

        /// <summary>Where the game's bone being aimed at is, when that is not where this bone's linked one is.</summary>
        public BodyBone? TowardBody { get; }
        public BodyBone? TowardBodyAlt { get; }

        /// <summary>Whether the link may be skipped when its bone, or the bone it points at, is absent.</summary>
        public bool Optional { get; }
    }

    /// <summary>
    /// The links of a model's fingers: each finger joint points away from the
    /// joint before it, and each finger's first joint away from its hand.
    /// </summary>
    public static class PoseFingers
    {
        public const int PerHand = 15;

        /// <summary>A left hand's 15 then a right hand's 15, in the game's numbering: 24 .. 53.</summary>
        public const int Count = 2 * PerHand;

        /// <param name="first">The link index of the first finger joint.</param>
        /// <param name="leftHand">The link index of the left hand.</param>
        /// <param name="rightHand">The link index of the right hand.</param>
        /// <param name="modelName">Names each finger's model bone; by default the body bone's own name.</param>
        public static PoseLink[] Links(int first, int leftHand, int rightHand, Func<BodyBone, string>? modelName = null) {
            // Three joints per finger, five fingers per hand, left hand first.
            var links = new PoseLink[Count];
            for (int i = 0; i < Count; i++) {
                // Relies on the 30 finger bones following LeftThumbProximal in order.
                var body = (BodyBone)(BodyBone.LeftThumbProximal + i);
                int hand = i < PerHand ? leftHand : rightHand;
                // i % 3 == 0 is a finger's first joint, which points from its hand. Any other
                // joint points from the link before it: i = 4 points from first + 3. Every finger
                // is optional.
                links[i] = new PoseLink(
                    modelName != null ? modelName(body) : body.ToString(),
                    body,
                    from: i % 3 == 0 ? hand : first + i - 1,
                    optional: true);
            }
            return links;
        }
    }

    /// <summary>
    /// Turns a skeleton given as one model bone per ClipRig joint into the
    /// links a pose is posed with: the first 20 joints are the body, the
    /// other 30 the fingers.
    /// </summary>
    public static class HumanRig
    {
        public static PoseLink[] Links(IReadOnlyList<string> bones) {
            return Links(bones, null);
        }

        /// <summary>
        /// Returns one link per ClipRig joint, in ClipRig order, so links, joints and rest
        /// positions share indices.
        /// </summary>
        public static PoseLink[] Links(IReadOnlyList<string> bones, IReadOnlyList<Vector3> rest) {
            if (bones.Count != ClipRig.Count)
                throw new ArgumentException("one bone per ClipRig joint, 50 in all", nameof(bones));
            if (rest != null && rest.Count != ClipRig.Count)
                throw new ArgumentException("one rest position per ClipRig joint, 50 in all", nameof(rest));
            if (bones[0] == null)
                throw new ArgumentException("the joint hip has no bone: the model's root follows the body's hips, so one bone must stand for them", nameof(bones));

            var has = new bool[ClipRig.Count];

            // An absent joint still gets a name that is non-empty and unique, as Validate needs.
            // The leading '\0' is how Unposed and ArmWear recognise it.
            string Name(int joint) {
                if (!has[joint])
                    return "\0" + ClipRig.Names[joint];
                return bones[joint];
            }

            // A joint is worth aiming at only if it has a bone and, when rest positions are given,
            // lies at least 0.005 away, so the direction is never near zero.
            bool Points(int from, int to) {
                if (!has[to])
                    return false;
                if (rest != null)
                    return (rest[to] - rest[from]).Length() >= 0.005f;
                return true;
            }

            for (int i = 0; i < ClipRig.BodyCount; i++)
                has[i] = bones[i] != null;
            // A finger joint counts only if its parent does, so a finger cut off at one joint
            // drops every joint past it. This reads has[parent] as already set, so each parent
            // must come before its child.
            for (int i = ClipRig.BodyCount; i < ClipRig.Count; i++)
                has[i] = bones[i] != null && has[ClipRig.Parent[i]];

            var links = new PoseLink[ClipRig.Count];
            for (int i = 0; i < ClipRig.BodyCount; i++) {
                // Absent body joints become optional so that Skipped can drop them.
                bool optional = Optional[i] || !has[i];
                int toward = -1;
                int from = -1;
                // Down lists the nearest candidates first; aim at the first one that is usable.
                foreach (int down in Down[i]) {
                    if (Points(i, down)) {
                        toward = down;
                        break;
                    }
                }
                // The hands point away from the lower arm, or from the upper arm when the lower
                // one is unusable.
                if (i == 13 || i == 17)
                    from = Points(i, i - 1) ? i - 1 : Points(i, i - 2) ? i - 2 : -1;

                // When Chest or UpperChest aims at the neck joint, the aim is named as
                // BodyBone.Neck.
                BodyBone? towardBody = (i == 8 || i == 9) && toward == 18 ? BodyBone.Neck : null;
                links[i] = new PoseLink(Name(i), Body[i], toward, from, towardBody: towardBody, optional: optional);
            }

            for (int i = ClipRig.BodyCount; i < ClipRig.Count; i++) {
                int from = -1;
                int parent = ClipRig.Parent[i];
                // Climb the parents until one can be pointed away from. The climb stops after a
                // body joint is tried, leaving -1 if none qualifies.
                while (from < 0) {
                    if (Points(i, parent))
                        from = parent;
                    if (parent < ClipRig.BodyCount)
                        break;
                    parent = ClipRig.Parent[parent];
                }
                // Joints 20..49 map onto the finger body bones in the same order.
                links[i] = new PoseLink(Name(i), BodyBone.LeftThumbProximal + (i - ClipRig.BodyCount), from: from, optional: true);
            }
            return links;
        }

        /// <summary>The ClipRig joints that have no model bone.</summary>
        public static string[] Unposed(IReadOnlyList<PoseLink> links, bool optional = true) {
            var names = new List<string>();
            for (int i = 0; i < links.Count && i < ClipRig.Count; i++) {
                // Only names that Links marked with '\0' are reported.
                if (links[i].Model[0] == '\0') {
                    // With optional false, the body joints flagged in Optional are not reported;
                    // fingers always are.
                    if (optional || i >= ClipRig.BodyCount || !Optional[i])
                        names.Add(ClipRig.Names[i]);
                }
            }
            return names.ToArray();
        }

        public static WearBone[] ArmWear(IReadOnlyList<string> bones) {
            return ArmWear(bones, null);
        }

        public static WearBone[] ArmWear(IReadOnlyList<string> bones, IReadOnlyList<Vector3> rest) {
            PoseLink[] links = Links(bones, rest);
            // Without both upper arms there is nothing to fit.
            if (links[11].Model[0] == '\0' || links[15].Model[0] == '\0')
                return Array.Empty<WearBone>();

            // Hips is listed but not worn: Solve needs it to frame the skeletons.
            var wear = new List<WearBone> { new WearBone(links[0].Model, BodyBone.Hips, false, BodyMeasure.ShoulderSpan) };
            // Joints 11..13 are the left arm and are measured by its length; 15..17 by the right
            // arm's.
            foreach (int joint in new[] { 11, 12, 13, 15, 16, 17 }) {
                if (links[joint].Model[0] != '\0')
                    wear.Add(new WearBone(links[joint].Model, Body[joint], true, joint < 14 ? BodyMeasure.LeftArm : BodyMeasure.RightArm));
            }
            // The first 15 fingers belong to the left hand.
            for (int finger = 0; finger < 30; finger++) {
                int joint = ClipRig.BodyCount + finger;
                if (links[joint].Model[0] != '\0')
                    wear.Add(new WearBone(links[joint].Model, links[joint].Body, true, finger < 15 ? BodyMeasure.LeftArm : BodyMeasure.RightArm));
            }
            return wear.ToArray();
        }

        /// <summary>
        /// Indexed by body joint: the joints each one may aim at, nearest first.
        /// </summary>
        private static readonly int[][] Down = {
            new[] { 7, 8, 18, 19 },
            new[] { 2, 3 },
            new[] { 3 },
            Array.Empty<int>(),
            new[] { 5, 6 },
            new[] { 6 },
            Array.Empty<int>(),
            new[] { 8, 18, 19 },
            new[] { 18, 19 },
            new[] { 18, 19 },
            new[] { 11, 12, 13 },
            new[] { 12, 13 },
            new[] { 13 },
            Array.Empty<int>(),
            new[] { 15, 16, 17 },
            new[] { 16, 17 },
            new[] { 17 },
            Array.Empty<int>(),
            new[] { 19 },
            Array.Empty<int>(),
        };

        private static readonly BodyBone[] Body = {
            BodyBone.Hips,
            BodyBone.LeftUpperLeg, BodyBone.LeftLowerLeg, BodyBone.LeftFoot,
            BodyBone.RightUpperLeg, BodyBone.RightLowerLeg, BodyBone.RightFoot,
            BodyBone.Spine, BodyBone.Chest, BodyBone.UpperChest,
            BodyBone.LeftShoulder, BodyBone.LeftUpperArm, BodyBone.LeftLowerArm, BodyBone.LeftHand,
            BodyBone.RightShoulder, BodyBone.RightUpperArm, BodyBone.RightLowerArm, BodyBone.RightHand,
            BodyBone.Neck, BodyBone.Head,
        };

        /// <summary>
        /// UpperChest and the two shoulders may be missing without posing failing.
        /// </summary>
        private static readonly bool[] Optional = {
            false,
            false, false, false,
            false, false, false,
            false, false, true,
            true, false, false, false,
            true, false, false, false,
            false, false,
        };

        /// <summary>
        /// Upper arm, lower arm and hand, as ClipRig joint indices.
        /// </summary>
        public static readonly PoseReach[] ArmReach = { new PoseReach(11, 12, 13), new PoseReach(15, 16, 17) };
    }
}
