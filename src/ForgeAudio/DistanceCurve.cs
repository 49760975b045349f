namespace ForgeAudio;

/// <summary>How a cue's gain falls from near to far: linear, logarithmic, or through points of
/// [metres, gain].</summary>
internal sealed class DistanceCurve
{
    internal enum Kind { Linear, Log, Points }

    internal Kind Shape = Kind.Log;
    internal float[] Distances = [];
    internal float[] Gains = [];

    /// <summary>The gain at a distance from the listener.</summary>
    internal float GainAt(float distance, float near, float far)
    {
        switch (Shape)
        {
            case Kind.Points:
                if (distance <= Distances[0]) return Gains[0];
                for (var i = 1; i < Distances.Length; i++)
                    if (distance <= Distances[i])
                        return Gains[i - 1] + (Gains[i] - Gains[i - 1]) * (distance - Distances[i - 1]) / (Distances[i] - Distances[i - 1]);
                return Gains[^1];
            case Kind.Linear:
                return distance <= near ? 1f : distance >= far ? 0f : 1f - (distance - near) / (far - near);
            default:
                // Inverse distance from near, reaching silence at far.
                if (distance <= near) return 1f;
                if (distance >= far) return 0f;
                var inverse = Math.Max(near, 0.01f) / distance;
                var atFar = Math.Max(near, 0.01f) / far;
                return (inverse - atFar) / (1f - atFar);
        }
    }
}
