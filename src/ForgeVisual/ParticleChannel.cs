/*
 * Emits particles into one named particle system inside a pool's instantiated holder. Every emit
 * first goes through Admit, which asks the pool to build its holder when the system is missing or
 * inactive and then applies the capacity limit. Bind attaches the channel to a new holder and
 * applies any material that Look has already set.
 */
using ForgeCore;
using UnityEngine;

namespace ForgeVisual;

public sealed class ParticleChannel
{
    private readonly ParticlePool _pool;
    private readonly int _capacity;
    private ParticleSystem _system;
    private ParticleSystemRenderer _renderer;
    private Material _look;

    internal ParticleChannel(ParticlePool pool, string child, int capacity)
    {
        _pool = pool;
        _capacity = capacity;
        Child = child;
    }

    public int Capacity => _capacity;
    public string Child { get; }
    public int Live => Usable() ? _system.particleCount : 0;

    private bool Usable()
    {
        ParticleSystem system = _system;
        return !NativeObjects.Gone(system) && system.gameObject != null && system.gameObject.activeInHierarchy;
    }

    private bool Admit(int priority)
    {
        // If the system is still unusable after the pool's Ensure, the error is logged once and
        // nothing is emitted.
        if (!Usable() && (!_pool.Ensure() || !Usable()))
        {
            Log.For(_pool.ModId).ErrorOnce("visual-particle-system-destroyed-missing-or-inactive", $"ForgeVisual particle system {_pool.Name}/{Child} is destroyed, missing or inactive; its effects are skipped (rebuild the pack's bundle if the prefab is not active).");
            return false;
        }
        int live = _system.particleCount;
        // A capacity of 0 means no limit. Otherwise any priority above zero still passes. Example:
        // with capacity 50 and 50 live particles, the default priority 1 is admitted but priority
        // 0 is rejected.
        return _capacity <= 0 || live < _capacity || priority > 0;
    }

    public void Emit(Vector3 position, Vector3 velocity, float size, float life, Color colour, int priority = 1)
    {
        if (!Admit(priority)) return;
        _system.Emit(position, velocity, size, life, colour);
    }

    public void Burst(Vector3 position, Quaternion rotation, int count, int priority = 1)
    {
        if (count <= 0 || !Admit(priority)) return;
        // This moves the whole system, so the burst starts at that position and rotation.
        _system.transform.SetPositionAndRotation(position, rotation);
        _system.Emit(count);
    }

    public bool Look(Texture texture, FxBlend blend)
    {
        // The material is kept so that a later Bind applies it. The method returns false when
        // Shaders.Make gives null.
        _look = Shaders.Make(texture, blend, $"{_pool.Name}/{Child}");
        if (_look != null && _renderer != null && !_renderer.WasCollected) _renderer.sharedMaterial = _look;
        return _look != null;
    }

    internal void Bind(Transform holder)
    {
        Transform at = holder.Find(Child);
        _system = at != null ? at.GetComponent<ParticleSystem>() : null;
        _renderer = at != null ? at.GetComponent<ParticleSystemRenderer>() : null;
        if (_system == null) return;
        if (_look != null && _renderer != null) _renderer.sharedMaterial = _look;
        _system.Play();
    }

    internal void Clear()
    {
        if (Usable()) _system.Clear(true);
    }
}
