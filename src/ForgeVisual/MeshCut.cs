/*
 * Removes skinned geometry bone by bone. KeptBones marks each skin entry whose owner, or with
 * descendants set any ancestor, is listed as worn. KeepVertices takes such a bone mask,
 * renormalises each vertex's four weights over the kept bones and marks the vertices that keep
 * enough weight. KeepTriangles then keeps only triangles whose three corners survived.
 * WithoutBackCopies separately drops reverse-wound duplicates of coincident triangles.
 */
using System;
using System.Collections.Generic;

namespace ForgeVisual
{
    // Whole-bone removal.
    internal static class MeshCut
    {
        /// <summary>Which bone-table entries a kept or re-posed bone hangs under.</summary>
        internal static bool[] KeptBones<T>(IReadOnlyList<T> skin, Func<T, T> owner, Func<T, T> parent, Func<T, int> listed, bool[] worn, bool[] alignOnly, bool descendants) where T : class
        {
            bool[] keep = new bool[skin.Count];
            for (int index = 0; index < skin.Count; index++)
            {
                T raw = skin[index];
                // Null skin entries stay false in the result.
                if (raw == null) continue;
                T node = owner(raw);
                // Walking upward, the first listed node that is worn or align-only decides the
                // entry. Unlisted nodes (negative listing) are passed over. Without descendants
                // only the owner is checked, and the walk ends when parent returns null.
                while (node != null)
                {
                    int listing = listed(node);
                    if (listing >= 0)
                    {
                        if (worn[listing]) { keep[index] = true; break; }
                        if (alignOnly[listing]) break;
                    }
                    node = descendants ? parent(node) : default;
                }
            }
            return keep;
        }

        internal static bool[] KeepVertices(Weights4[] weights, bool[] kept)
        {
            // Negative or out-of-range bone indices count as zero weight rather than throwing.
            float Kept(int index, float weight) => index >= 0 && index < kept.Length && kept[index] ? weight : 0f;
            bool[] keepVertex = new bool[weights.Length];
            for (int v = 0; v < weights.Length; v++)
            {
                Weights4 w = weights[v];
                float a = Kept(w.I0, w.W0), b = Kept(w.I1, w.W1), c = Kept(w.I2, w.W2), d = Kept(w.I3, w.W3);
                float sum = a + b + c + d;
                // A vertex left with under half its weight is not kept and keeps its old
                // weights.
                if (sum < 0.5f) continue;
                keepVertex[v] = true;
                // Kept weights 0.4, 0.3 and a dropped 0.3 give a sum of 0.7, so the new weights
                // are about 0.571, 0.429, 0 and 0.
                w.W0 = a / sum; w.W1 = b / sum; w.W2 = c / sum; w.W3 = d / sum;
                weights[v] = w;
            }
            return keepVertex;
        }

        internal static int[] KeepTriangles(int[] triangles, bool[] keep)
        {
            var built = new List<int>(triangles.Length / 4);
            // A trailing one or two indices that do not form a whole triangle are ignored.
            for (int t = 0; t + 2 < triangles.Length; t += 3)
            {
                int a = triangles[t], b = triangles[t + 1], c = triangles[t + 2];
                if (keep[a] && keep[b] && keep[c]) { built.Add(a); built.Add(b); built.Add(c); }
            }
            return built.ToArray();
        }

        /// <summary>Drop the back face of every doubled, coincident triangle; one from each
        /// pair, the lower startpoint, is kept.</summary>
        internal static int[] WithoutBackCopies(int[] triangles, float[] positions, float[] normals)
        {
            var point = new Dictionary<(float X, float Y, float Z), int>();
            // Gives each exact float position a small id in first-seen order, so vertices split at
            // the same spot compare equal.
            int Point(int v)
            {
                (float X, float Y, float Z) key = (positions[v * 3], positions[v * 3 + 1], positions[v * 3 + 2]);
                return point.TryGetValue(key, out int id) ? id : point[key] = point.Count;
            }
            // Dot product of the two triangles' summed corner normals; a negative value means they
            // face opposite ways.
            double Facing(int s, int k)
            {
                double dot = 0;
                for (int i = 0; i < 3; i++)
                {
                    double a = 0, b = 0;
                    for (int corner = 0; corner < 3; corner++)
                    { a += normals[triangles[s * 3 + corner] * 3 + i]; b += normals[triangles[k * 3 + corner] * 3 + i]; }
                    dot += a * b;
                }
                return dot;
            }
            int count = triangles.Length / 3;
            var keys = new (int, int, int)[count];
            var starts = new int[count];
            var claimed = new Dictionary<(int, int, int), int>();
            for (int t = 0; t < count; t++)
            {
                int a = triangles[t * 3], b = triangles[t * 3 + 1], c = triangles[t * 3 + 2];
                keys[t] = WindingKey(Point(a), Point(b), Point(c));
                starts[t] = Math.Min(a, Math.Min(b, c));
                // Among triangles with the same winding key, the one with the lowest vertex index
                // claims it, and the earlier one wins a tie.
                if (!claimed.TryGetValue(keys[t], out int other) || starts[t] < starts[other]) claimed[keys[t]] = t;
            }
            var built = new List<int>(triangles.Length);
            for (int t = 0; t < count; t++)
            {
                var (a, b, c) = keys[t];
                // A triangle is dropped only when the reverse-wound key is claimed by a triangle
                // with a strictly lower start that faces the other way. A NaN dot product keeps
                // it.
                if (!claimed.TryGetValue(WindingKey(a, c, b), out int back) || starts[back] >= starts[t] || !(Facing(t, back) < 0))
                {
                    built.Add(triangles[t * 3]); built.Add(triangles[t * 3 + 1]); built.Add(triangles[t * 3 + 2]);
                }
            }
            return built.ToArray();
        }

        /// <summary>
        /// Rotates the triple so the smallest id leads while keeping its cyclic order, so (5,2,7)
        /// becomes (2,7,5). Swapping the last two ids therefore gives the reverse winding's key.
        /// </summary>
        internal static (int, int, int) WindingKey(int a, int b, int c)
            => a > b || a > c ? (b > c ? (c, a, b) : (b, c, a)) : (a, b, c);
    }
}
