/*
 * Fits a model's bones onto the game's body. WearSolver.Solve finds the turn between the two
 * skeletons from their upper arms and hips, and the ratio of their shoulder spans. It then gives
 * each worn bone that the game has a size, through Measure, and a rotation offset from that game
 * bone's rest rotation. The bone list, parents, both rest poses and the outputs all share one
 * index, and IndexOf maps a body bone onto it.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace ForgeVisual
{
    /// <summary>
    /// One model bone worn over one of the game's body bones: which model bone
    /// it is, whose body bone it wears, and whether it is fitted to the game's
    /// pose at all.
    /// </summary>
    public readonly struct WearBone
    {
        /// <summary>
        /// A null model name throws; by default the bone is worn and sized by the shoulder span.
        /// </summary>
        public WearBone(string model, BodyBone body, bool worn = true, BodyMeasure scale = BodyMeasure.ShoulderSpan) {
            Model = model ?? throw new ArgumentNullException(nameof(model));
            Body = body;
            Worn = worn;
            Scale = scale;
        }
        public string Model { get; }
        public BodyBone Body { get; }
        public bool Worn { get; }

        /// <summary>
        /// Which span of the skeletons decides its size: the shoulders for
        /// most of it, but an arm's sleeve is as long as the game's arm, and a
        /// model's arm need not be the same shape as the game's.
        /// </summary>
        public BodyMeasure Scale { get; }
    }

    /// <summary>A bone's rest position, rotation and scale.</summary>
    internal readonly struct RestPose
    {
        internal RestPose(Vector3 position, Quaternion rotation, float scale = 1f) {
            Position = position;
            Rotation = rotation;
            Scale = scale;
        }
        internal Vector3 Position { get; }
        internal Quaternion Rotation { get; }
        internal float Scale { get; }
    }

    /// <summary>Up to four bone indices and their skin weights.</summary>
    internal struct Weights4
    {
        internal int I0 { get; set; }
        internal int I1 { get; set; }
        internal int I2 { get; set; }
        internal int I3 { get; set; }
        internal float W0 { get; set; }
        internal float W1 { get; set; }
        internal float W2 { get; set; }
        internal float W3 { get; set; }
    }

    /// <summary>
    /// Fits worn model bones onto the game's body: the turn between the two
    /// skeletons, each worn bone's rotation offset, and its size.
    /// </summary>
    internal static class WearSolver
    {
        /// <summary>Each bone's only child, or -1 where it has none or more than one.</summary>
        internal static int[] Children(int[] parents) {
            // Slots start at -1, and a second child marks a slot -2, which the last pass turns
            // back to -1; parents [-1, 0, 0, 1] give [-1, 3, -1, -1].
            var children = new int[parents.Length];
            for (int i = 0; i < children.Length; i++)
                children[i] = -1;
            for (int i = 0; i < parents.Length; i++) {
                int parent = parents[i];
                if (parent >= 0)
                    children[parent] = children[parent] == -1 ? i : -2;
            }
            for (int i = 0; i < children.Length; i++) {
                if (children[i] == -2)
                    children[i] = -1;
            }
            return children;
        }

        /// <summary>
        /// Returns null on success or a message on failure; either way the outputs are filled, with
        /// identity offsets and scale 1 for every bone left unsolved. parents, model and game
        /// follow the order of bones, and a null game pose marks a bone the game lacks.
        /// </summary>
        internal static string Solve(IReadOnlyList<WearBone> bones, int[] parents, RestPose[] model, RestPose?[] game,
            out Quaternion[] offset, out float[] scale) {
            int count = bones.Count;
            offset = new Quaternion[count];
            scale = new float[count];
            for (int i = 0; i < count; i++) {
                offset[i] = Quaternion.Identity;
                scale[i] = 1f;
            }

            int leftArm = IndexOf(bones, BodyBone.LeftUpperArm);
            int rightArm = IndexOf(bones, BodyBone.RightUpperArm);
            int hips = IndexOf(bones, BodyBone.Hips);
            if (leftArm < 0 || rightArm < 0 || hips < 0
                || !game[leftArm].HasValue || !game[rightArm].HasValue || !game[hips].HasValue)
                return "the bones must list LeftUpperArm, RightUpperArm and Hips, each on the game's body, to match the skeletons";

            Quaternion modelFrame = BodyMath.SkeletonFrame(model[leftArm].Position, model[rightArm].Position, model[hips].Position);
            // turn carries the model's skeleton frame onto the game's, so a model direction
            // rotated by it faces the way the game's skeleton faces.
            Quaternion turn = BodyMath.SkeletonFrame(game[leftArm].Value.Position, game[rightArm].Value.Position, game[hips].Value.Position)
                * Quaternion.Inverse(modelFrame);
            // The game's shoulder width over the model's, with the divisor held at 0.0001 or more:
            // 0.4 over 0.2 gives 2.
            float span = (game[rightArm].Value.Position - game[leftArm].Value.Position).Length()
                / Math.Max(0.0001f, (model[rightArm].Position - model[leftArm].Position).Length());
            int[] children = Children(parents);

            for (int i = 0; i < count; i++) {
                // Bones the game lacks, and bones not worn, keep the identity offset and scale 1.
                if (game[i] is not RestPose pose || !bones[i].Worn)
                    continue;

                scale[i] = Measure(bones, model, game, bones[i].Scale, span);

                // The direction runs toward the bone's only child when the game has that child,
                // else from its parent; with neither, both stay zero and only the turn applies.
                Vector3 modelDir = Vector3.Zero;
                Vector3 gameDir = Vector3.Zero;
                int child = children[i];
                int parent = parents[i];
                if (child >= 0 && game[child] is RestPose childPose) {
                    modelDir = model[child].Position - model[i].Position;
                    gameDir = childPose.Position - pose.Position;
                } else if (parent >= 0 && game[parent] is RestPose parentPose) {
                    modelDir = model[i].Position - model[parent].Position;
                    gameDir = pose.Position - parentPose.Position;
                }

                Quaternion rotation = turn * model[i].Rotation;
                // Directions shorter than 0.0001 count as missing; otherwise the turned model
                // direction is swung onto the game's, and that swing goes before the turned rest
                // rotation.
                if (modelDir.LengthSquared() > 1e-8f && gameDir.LengthSquared() > 1e-8f)
                    rotation = BodyMath.FromTo(BodyMath.Rotate(turn, modelDir), gameDir) * rotation;
                // Kept relative to the game bone's rest rotation: that rotation times the offset
                // gives back the fitted rotation.
                offset[i] = Quaternion.Inverse(pose.Rotation) * rotation;
            }
            return null;
        }

        internal static float Measure(IReadOnlyList<WearBone> bones, RestPose[] model, RestPose?[] game, BodyMeasure measure, float span) {
            // Legs and arms are sized by their three-bone chain; ShoulderSpan and any other value
            // take the shoulder span.
            return measure switch {
                BodyMeasure.LeftLeg => Chain(bones, model, game, span, BodyBone.LeftUpperLeg, BodyBone.LeftLowerLeg, BodyBone.LeftFoot),
                BodyMeasure.RightLeg => Chain(bones, model, game, span, BodyBone.RightUpperLeg, BodyBone.RightLowerLeg, BodyBone.RightFoot),
                BodyMeasure.LeftArm => Chain(bones, model, game, span, BodyBone.LeftUpperArm, BodyBone.LeftLowerArm, BodyBone.LeftHand),
                BodyMeasure.RightArm => Chain(bones, model, game, span, BodyBone.RightUpperArm, BodyBone.RightLowerArm, BodyBone.RightHand),
                _ => span,
            };
        }

        /// <summary>
        /// Returns game length over model length, each summed from upper to lower to end: a model
        /// arm of 0.25 + 0.25 and a game arm of 0.3 + 0.3 give 1.2. The fallback is returned when a
        /// bone is unlisted or absent from the game, or when the model chain is 0.0001 or shorter.
        /// </summary>
        private static float Chain(IReadOnlyList<WearBone> bones, RestPose[] model, RestPose?[] game, float fallback,
            BodyBone upperBone, BodyBone lowerBone, BodyBone endBone) {
            int upper = IndexOf(bones, upperBone);
            int lower = IndexOf(bones, lowerBone);
            int end = IndexOf(bones, endBone);
            if (upper < 0 || lower < 0 || end < 0
                || game[upper] is not RestPose gameUpper
                || game[lower] is not RestPose gameLower
                || game[end] is not RestPose gameEnd)
                return fallback;

            float modelLength = (model[lower].Position - model[upper].Position).Length()
                + (model[end].Position - model[lower].Position).Length();
            float gameLength = (gameLower.Position - gameUpper.Position).Length()
                + (gameEnd.Position - gameLower.Position).Length();
            return modelLength > 0.0001f ? gameLength / modelLength : fallback;
        }

        /// <summary>
        /// The game bone's own scale is divided out, with a magnitude of 1e-6 or less counting as
        /// 1: 2 × 1 × 1 / 0.5 gives 4.
        /// </summary>
        internal static float LocalScale(float scale, float bodyScale, float modelRestScale, float gameBoneScale) {
            return scale * bodyScale * modelRestScale / (Math.Abs(gameBoneScale) > 1e-6f ? gameBoneScale : 1f);
        }

        /// <summary>
        /// Returns the first match or -1, so a repeated body bone is found only at its first place.
        /// </summary>
        internal static int IndexOf(IReadOnlyList<WearBone> bones, BodyBone body) {
            for (int i = 0; i < bones.Count; i++) {
                if (bones[i].Body == body)
                    return i;
            }
            return -1;
        }
    }
}
