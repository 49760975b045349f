namespace ForgeVisual;

/// <summary>
/// Smooth normals for drawing an outline: one normal per vertex, the mean over the surfaces meeting at its position, packed octahedrally in the vertex's
/// own tangent frame.
/// </summary>
public static class OutlineNormals
{
    /// <summary>A surface facing away from a vertex's own this far or more does not count toward its smooth normal.</summary>
    private const float Opposite = -0.5f;

    /// <summary>Vertices at one position whose normals agree past this are one surface.</summary>
    private const float SameFaceDot = 0.9999f;

    /// <summary>One smooth normal per vertex from the given ones - separate normals mean one vertex per surface - coincidence being position within a millionth of the mesh's size.</summary>
    /// <remarks>A vertex where only opposite-facing surfaces meet keeps its own normal.</remarks>
    public static float[] Smooth(float[] positions, float[] normals)
    {
        // Trailing floats that don't make up a full vertex are ignored.
        int count = positions.Length / 3;
        var smooth = new float[count * 3];
        if (count == 0)
        {
            return smooth;
        }

        // One min and max over every coordinate, so all three axes share a single cell size.
        float min = float.MaxValue;
        float max = float.MinValue;
        foreach (float p in positions)
        {
            if (p < min)
            {
                min = p;
            }

            if (p > max)
            {
                max = p;
            }
        }

        // A millionth of the coordinate span, e.g. span 2 gives cell 2e-6. The 1e-7 floor keeps a
        // single-point mesh from dividing by zero.
        float cell = Math.Max((max - min) * 1e-6f, 1e-7f);

        var byPosition = new Dictionary<(long X, long Y, long Z), List<int>>();
        for (int v = 0; v < count; v++)
        {
            // Positions rounding to the same cell share a key. Two close positions on either side
            // of a cell boundary can still land apart.
            var key = ((long)Math.Round(positions[v * 3] / cell), (long)Math.Round(positions[v * 3 + 1] / cell), (long)Math.Round(positions[v * 3 + 2] / cell));
            if (!byPosition.TryGetValue(key, out var vertices))
            {
                byPosition[key] = vertices = new List<int>(2);
            }

            vertices.Add(v);
        }

        var surfaces = new List<int>();
        foreach (var vertices in byPosition.Values)
        {
            // Vertices here whose normals are all but the same are one surface and count once.
            surfaces.Clear();
            foreach (int v in vertices)
            {
                bool welded = false;
                foreach (int kept in surfaces)
                {
                    // Dot normalizes, so only direction counts. 0.9999 is about 0.81° apart.
                    if (Dot(normals, v, kept) > SameFaceDot)
                    {
                        welded = true;
                        break;
                    }
                }

                if (!welded)
                {
                    surfaces.Add(v);
                }
            }

            foreach (int v in vertices)
            {
                float x = 0, y = 0, z = 0;
                foreach (int s in surfaces)
                {
                    // Surfaces 120° or more from this vertex's normal (cos = -0.5) are skipped.
                    // The vertex's own surface always counts, with a dot near 1.
                    if (Dot(normals, v, s) <= Opposite)
                    {
                        continue;
                    }

                    // Normals are summed at unit length so a longer normal weighs no more.
                    float length = Length(normals, s);
                    x += normals[(s * 3)] / length;
                    y += normals[(s * 3) + 1] / length;
                    z += normals[(s * 3) + 2] / length;
                }

                float mean = MathF.Sqrt((x * x) + (y * y) + (z * z));
                // The sum nearly cancelled, so dividing by it would blow up.
                if (mean < 1e-4f)
                {
                    // Only faces wound opposite met here (a lone back face, or two facing each other): the face's own normal draws its own side.
                    float ownLength = Length(normals, v);
                    float ownX = normals[(v * 3)] / ownLength;
                    float ownY = normals[(v * 3) + 1] / ownLength;
                    float ownZ = normals[(v * 3) + 2] / ownLength;
                    mean = 1;
                    z = ownZ;
                    y = ownY;
                    x = ownX;
                }

                // In the fallback case mean is 1, so the own normal is written as is.
                smooth[(v * 3)] = x / mean;
                smooth[(v * 3) + 1] = y / mean;
                smooth[(v * 3) + 2] = z / mean;
            }
        }

        return smooth;
    }

    public static float[] Encode(float[] normals, float[] tangents, float[] smooth)
    {
        // Tangents hold four floats per vertex, the fourth being the bitangent sign.
        int count = normals.Length / 3;
        var packed = new float[count * 2];
        for (int v = 0; v < count; v++)
        {
            // The vertex's own normal, at unit length.
            float nx = normals[(v * 3)];
            float ny = normals[(v * 3) + 1];
            float nz = normals[(v * 3) + 2];
            float nl = MathF.Sqrt((nx * nx) + (ny * ny) + (nz * nz));
            nx /= nl;
            ny /= nl;
            nz /= nl;

            float tx = tangents[(v * 4)];
            float ty = tangents[(v * 4) + 1];
            float tz = tangents[(v * 4) + 2];

            // The tangent made square to the normal (a fallback perpendicular when it runs along it) and the bitangent with the tangent's sign: the frame the
            // smooth normal is written in.
            float sign = tangents[(v * 4) + 3] < 0 ? -1 : 1;
            float along = (tx * nx) + (ty * ny) + (tz * nz);
            tx -= nx * along;
            ty -= ny * along;
            tz -= nz * along;
            float fit = MathF.Sqrt((tx * tx) + (ty * ty) + (tz * tz));
            if (fit < 1e-6f)
            {
                // (0, -nz, ny) and (nz, 0, -nx) are both perpendicular to n. The branch picks
                // whichever axis is not near n, so the result is not near zero length.
                if (MathF.Abs(nx) < 0.9f)
                {
                    tx = 0;
                    ty = -nz;
                    tz = ny;
                }
                else
                {
                    tx = nz;
                    ty = 0;
                    tz = -nx;
                }

                fit = MathF.Sqrt((tx * tx) + (ty * ty) + (tz * tz));
            }

            tx /= fit;
            ty /= fit;
            tz /= fit;
            // The bitangent is n × t, flipped by the tangent's sign.
            float bx = ((ny * tz) - (nz * ty)) * sign;
            float by = ((nz * tx) - (nx * tz)) * sign;
            float bz = ((nx * ty) - (ny * tx)) * sign;

            // The smooth normal is written in (t, b, n), so its z is the component along the
            // vertex's own normal.
            float sx = smooth[(v * 3)];
            float sy = smooth[(v * 3) + 1];
            float sz = smooth[(v * 3) + 2];
            (packed[(v * 2)], packed[(v * 2) + 1]) = Octahedral((sx * tx) + (sy * ty) + (sz * tz), (sx * bx) + (sy * by) + (sz * bz), (sx * nx) + (sy * ny) + (sz * nz));
        }

        return packed;
    }

    /// <summary>The octahedral fold (FromOctahedral's inverse): a direction onto (x, y) in [-1, 1]², the lower half folded over.</summary>
    public static (float X, float Y) Octahedral(float x, float y, float z)
    {
        // L1 normalization puts the direction on the octahedron. For example, (0, 0, -1) folds to
        // (1, 1).
        float length = MathF.Abs(x) + MathF.Abs(y) + MathF.Abs(z);
        x /= length;
        y /= length;
        z /= length;
        return z >= 0 ? (x, y) : ((1 - MathF.Abs(y)) * (x >= 0 ? 1 : -1), (1 - MathF.Abs(x)) * (y >= 0 ? 1 : -1));
    }

    /// <summary>The octahedral unfold, back to a unit direction, to check packed normals arithmetically.</summary>
    public static (float X, float Y, float Z) FromOctahedral(float u, float v)
    {
        float x = u;
        float y = v;
        float z = 1 - MathF.Abs(u) - MathF.Abs(v);
        // Nonzero only in the lower half (z < 0), where it undoes the fold.
        float t = Math.Clamp(-z, 0f, 1f);
        x += x >= 0 ? -t : t;
        y += y >= 0 ? -t : t;
        float length = MathF.Sqrt((x * x) + (y * y) + (z * z));
        return (x / length, y / length, z / length);
    }

    private static float Length(float[] normals, int v) => MathF.Sqrt((normals[(v * 3)] * normals[(v * 3)]) + (normals[(v * 3) + 1] * normals[(v * 3) + 1]) + (normals[(v * 3) + 2] * normals[(v * 3) + 2]));

    private static float Dot(float[] normals, int a, int b) => ((normals[(a * 3)] * normals[(b * 3)]) + (normals[(a * 3) + 1] * normals[(b * 3) + 1]) + (normals[(a * 3) + 2] * normals[(b * 3) + 2])) / (Length(normals, a)
                   * Length(normals, b));
}
