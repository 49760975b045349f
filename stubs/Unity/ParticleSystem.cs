// Stand-in for Unity's ParticleSystem, written from ForgeCore's callers: it counts the particles emitted since it
// was last cleared; nothing moves or expires.
namespace UnityEngine;

public class ParticleSystem : Component
{
    public ParticleSystem(nint pointer) : base(pointer)
    {
    }

    public ParticleSystem() : base(0)
    {
    }

    public int particleCount { get; private set; }

    /// <summary>Whether it was told to play; nothing simulates here, so it never stops on its own.</summary>
    public bool isPlaying { get; private set; }

    public void Play() => isPlaying = true;

    /// <summary>Alive while it plays or still holds particles.</summary>
    public bool IsAlive(bool withChildren) => isPlaying || particleCount > 0;

    public void Emit(int count) => particleCount += count;

    public void Emit(Vector3 position, Vector3 velocity, float size, float lifetime, Color32 color) => particleCount++;

    public void Clear(bool withChildren) => particleCount = 0;
}
