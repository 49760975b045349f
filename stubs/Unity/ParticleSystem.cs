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

    /// <summary>Nothing simulates here.</summary>
    public void Play()
    {
    }

    public void Emit(int count) => particleCount += count;

    public void Emit(Vector3 position, Vector3 velocity, float size, float lifetime, Color32 color) => particleCount++;

    public void Clear(bool withChildren) => particleCount = 0;
}
