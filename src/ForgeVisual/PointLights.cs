using FX_EffectSystem;
using UnityEngine;

namespace ForgeVisual;

/// <summary>
/// Which fields count depends on the call: Flash reads Life, Place takes its own seconds, and Hold
/// never reads Life.
/// </summary>
public readonly struct PointLightSpec
{
    public readonly Color Color;
    public readonly float Range;
    /// <summary>Peak intensity, reached at the start of the fade when <see cref="Life"/> is set.</summary>
    public readonly float Intensity;
    /// <summary>Seconds the light lives for.</summary>
    public readonly float Life;
    /// <summary>0..1: how far the intensity dips at the worst of the flicker.</summary>
    public readonly float Flicker;

    /// <summary>
    /// life defaults to 0; Flash raises anything under 0.02 s to 0.02 s.
    /// </summary>
    public PointLightSpec(Color color, float range, float intensity, float life = 0f, float flicker = 0.1f)
    {
        Color = color;
        Range = range;
        Intensity = intensity;
        Life = life;
        Flicker = flicker;

        // The constructor every old caller reached for, left meaning what it always said.
        Blink = 0f;
    }

    /// <param name="blink">The light's own on/off switching, handed to <see cref="LightSlots.Blink"/>
    /// together with the light's age.</param>
    public PointLightSpec(Color color, float range, float intensity, float life, float flicker, float blink)
        : this(color, range, intensity, life, flicker) => Blink = blink;

    /// <summary>The light's on/off switching; <c>0</c> for a light that does not blink.</summary>
    public readonly float Blink;
}

/// <summary>Plays <see cref="FX_EffectSystem.FX_PointLight" /> records from the engine's pool
/// through envelopes driven from our own tick: one-shot flashes that fade out, steady lights
/// placed for a set time, and held lights kept alive by touching them. A record is claimed once,
/// its intensity is set here every frame, and it is handed back the moment it is out.</summary>
public static class PointLights
{
    /// <summary>
    /// Must stay at most 255, because a handle keeps slot + 1 in its low byte.
    /// </summary>
    public const int Capacity = 32;

    /// <summary>
    /// Parallel arrays, all indexed by slot.
    /// </summary>
    static readonly FX_PointLight[] Lights = new FX_PointLight[Capacity];
    static readonly UnityEngine.Vector3[] Positions = new UnityEngine.Vector3[Capacity];
    static readonly float[] Born = new float[Capacity];
    static readonly float[] Seen = new float[Capacity];
    static readonly float[] Life = new float[Capacity];
    static readonly float[] Ends = new float[Capacity];
    static readonly float[] Peak = new float[Capacity];
    /// <summary>What to scale the intensity by, kept apart from <see cref="Peak"/>.</summary>
    static readonly float[] Strength = new float[Capacity];
    /// <summary>0..1: how deep the flicker dips; 0 for a steady light.</summary>
    static readonly float[] Flicker = new float[Capacity];
    /// <summary>The light's own on/off switching - see <see cref="PointLightSpec.Blink"/>.</summary>
    static readonly float[] Blink = new float[Capacity];

    // Why a slot is spoken for, kept here rather than on the light record itself.
    static readonly bool[] Used = new bool[Capacity];
    /// <summary>Held light, via <see cref="Hold"/>, which fades only once its <see cref="Seen"/>
    /// goes quiet.</summary>
    static readonly bool[] Held = new bool[Capacity];
    /// <summary>Placed light, via <see cref="Place"/>: full until its end time, then off.</summary>
    static readonly bool[] Steady = new bool[Capacity];
    /// <summary>Set for held and placed lights; one-shot flashes leave it unset.</summary>
    static readonly bool[] Pinned = new bool[Capacity];
    /// <summary>
    /// Bumped on every Allocate and Forget, so a handle made before either no longer resolves.
    /// </summary>
    static readonly int[] Generation = new int[Capacity];

    /// <summary>
    /// Count of slots holding a record. Tick returns at once when it is zero.
    /// </summary>
    static int _live;

    // How long a held light takes to reach full, how long it stays full after its last touch,
    // and how long it then takes to fade out.
    const float HoldFadeIn = 0.04f;
    /// <summary>
    /// Worked through: a held light is full 0.04 s after its first touch and stays full until 0.06
    /// s after its last. It then fades to zero by 0.18 s after the last touch and is freed then.
    /// </summary>
    const float HoldGrace = 0.06f;
    const float HoldFadeOut = 0.12f;

    /// <summary>A one-shot light that fades out over its life, starting after <paramref name="delay"/>
    /// seconds.</summary>
    public static void Flash(UnityEngine.Vector3 position, in PointLightSpec spec, float now, float strength = 1f, float delay = 0f)
    {
        // This setting gates only flashes; Place and Hold light regardless.
        if (!Plugin.FlashLights.Value) return;
        var slot = Allocate(spec, now);
        if (slot < 0) return;
        Held[slot] = Steady[slot] = Pinned[slot] = false;
        Positions[slot] = position;
        // Born lies delay seconds ahead, and Tick keeps the light dark while its age is negative.
        // Ends counts the delay too.
        Born[slot] = now + delay;
        // The floor keeps age / Life in Tick away from a zero divide. A spec with the default Life
        // of 0 flashes for 0.02 s.
        Life[slot] = UnityEngine.Mathf.Max(0.02f, spec.Life);
        Ends[slot] = Born[slot] + Life[slot];
        Strength[slot] = strength;
    }

    /// <summary>A light that stays on at full for <paramref name="seconds"/> and is then turned off.</summary>
    public static PointLightResult Place(UnityEngine.Vector3 position, in PointLightSpec spec, float seconds, float now)
    {
        var slot = Allocate(spec, now);
        // No free slot: nothing is placed and the caller gets Full.
        if (slot < 0) return PointLightResult.Full;
        Held[slot] = false;
        Steady[slot] = Pinned[slot] = true;
        Positions[slot] = position;
        Born[slot] = now;
        // A zero or negative seconds is freed on the next Tick, since now is already at or past
        // Ends.
        Life[slot] = seconds;
        Ends[slot] = now + seconds;
        Strength[slot] = 1f;
        return PointLightResult.Placed;
    }

    /// <summary>A light kept alive by touching it: as long as the caller keeps calling this with
    /// the same handle, the light stays; once the calls stop, it fades and dies on its own.</summary>
    public static void Hold(ref int handle, UnityEngine.Vector3 position, in PointLightSpec spec, float now, float strength = 1f)
    {
        var slot = Resolve(handle);
        if (slot < 0 || !Held[slot])
        {
            // First touch for this handle (or the old light expired): put a new light into its
            // own slot, handle remembered for every later touch.
            slot = Allocate(spec, now);
            // Zeroed so the caller's next touch tries a fresh allocation.
            if (slot < 0) { handle = 0; return; }
            // Born is set only here, so the fade-in plays once per light, not once per touch.
            Held[slot] = Pinned[slot] = true;
            Steady[slot] = false;
            Born[slot] = now;                   // freshly lit light fades in from zero
            // The low byte is slot + 1, never 0, so a handle of 0 still means no light. The next
            // 23 bits hold the generation, which keeps the handle positive. Generation 5 in slot 2
            // gives 5 << 8 | 3 = 1283.
            handle = (Generation[slot] & 0x7FFFFF) << 8 | slot + 1;
        }
        else
        {
            // The same handle again - colour, range and intensity follow the spec, so a light
            // that changed shade recolours rather than keeping the first one's.
            var light = Lights[slot];
            // Flicker and Blink keep their first-touch values; only colour, range and peak follow
            // the spec.
            light.SetColor(spec.Color);
            light.SetRange(spec.Range);
            Peak[slot] = spec.Intensity;
        }
        Positions[slot] = position;
        Seen[slot] = now;
        Strength[slot] = strength;
    }

    /// <summary>Tear down a held light the instant its producer stops driving it, rather than
    /// keeping it around for the grace window. <c>Resolve</c> takes the same liveness-plus-generation
    /// check every other light operation uses, so a handle that already lapsed (or points at a slot
    /// since reused for something else) is a no-op here too.</summary>
    public static void Release(ref int handle)
    {
        var slot = Resolve(handle);
        if (slot >= 0 && Held[slot])
        {
            // Swallow the fade-out grace the same way a natural expiry would: mark the light
            // as last seen far enough in the past that Tick's own expiry check drops it,
            // rather than duplicating the deallocation logic Tick already has.
            Seen[slot] = UnityEngine.Mathf.Min(Seen[slot], UnityEngine.Time.time - HoldGrace);
        }
        // Cleared even when the handle no longer resolved.
        handle = 0;
    }

    /// <summary>The slot behind a handle, or <c>-1</c>. The handle carries the low 23 bits of the
    /// slot's generation, so a stale handle does not reach a reused slot.</summary>
    static int Resolve(int handle)
    {
        if (handle == 0) return -1;
        // The handle is never negative, so >> 8 below returns the generation bits unchanged.
        int slot = (handle & 0xFF) - 1;
        return slot >= 0 && slot < Capacity && Lights[slot] is not null
            && (Generation[slot] & 0x7FFFFF) == handle >> 8 ? slot : -1;
    }

    /// <summary>A slot picked by <see cref="LightSlots.Pick"/>, with an engine record claimed for it
    /// if it does not hold a live one already.</summary>
    static int Allocate(in PointLightSpec spec, float now)
    {
        var slot = LightSlots.Pick(Used, Pinned, Ends, now);
        if (slot < 0) return -1;

        var light = Lights[slot];
        // is null catches an empty slot, and == null catches a record Unity has destroyed.
        // m_isInUse false means the engine has taken the record back.
        if (light is null || light == null || !light.m_isInUse)
        {
            // The slot's record is gone or no longer ours: drop it and claim a fresh one.
            Forget(slot);
            if (!FX_Manager.TryAllocateFXLight(out light, false) || light == null)
                return -1;
            Lights[slot] = light;
            _live++;
            Used[slot] = true;
        }

        // Bumped even when the slot's record is reused, so handles to its previous light stop
        // resolving.
        Generation[slot]++;
        light.SetColor(spec.Color);
        light.SetRange(spec.Range);
        // Stays dark until Tick writes the first envelope.
        light.m_intensity = 0f;
        Peak[slot] = spec.Intensity;
        Flicker[slot] = spec.Flicker;
        Blink[slot] = spec.Blink;
        return slot;
    }

    /// <summary>Sets every live light's intensity and position for this frame, and frees the ones
    /// that are done.</summary>
    public static void Tick(float now)
    {
        if (_live == 0) return;
        for (int slot = 0; slot < Capacity; slot++)
        {
            var light = Lights[slot];
            if (light is null) continue;
            // Reclaimed by the engine: dropped without being handed back.
            if (light == null || !light.m_isInUse)
            {
                Forget(slot);
                continue;
            }

            float envelope;
            if (Steady[slot])
            {
                // Past its own end: turned off outright rather than faded.
                if (now >= Ends[slot]) { Free(slot); continue; }
                envelope = 1f;
            }
            else if (Held[slot])
            {
                // A fade-in from when it was first touched, then full for as long as it keeps
                // being touched, then a fade back out after the producer has gone quiet.
                float quiet = now - Seen[slot];
                // For example, 0.02 s after the first touch the fade-in gives 0.5. At 0.10 s after
                // the last touch the fade-out gives 1 - 0.04 / 0.12, about 0.67.
                envelope = UnityEngine.Mathf.Clamp01((now - Born[slot]) / HoldFadeIn)
                    * (quiet <= HoldGrace ? 1f : 1f - UnityEngine.Mathf.Clamp01((quiet - HoldGrace) / HoldFadeOut));
                if (quiet > HoldGrace + HoldFadeOut) { Free(slot); continue; }
            }
            else
            {
                float age = now - Born[slot];
                if (age >= Life[slot]) { Free(slot); continue; }
                // The fade is squared, so a flash halfway through its life is at 0.25 of peak. A
                // negative age is a delayed flash that has not started yet.
                float fade = age < 0f ? 0f : 1f - age / Life[slot];
                envelope = age < 0f ? 0f : fade * fade;
            }

            // Perlin noise is roughly 0..1, so Flicker 0.1 keeps the light between about 0.9 and 1
            // of its level. The slot term keeps lights from flickering in step.
            float flicker = Flicker[slot] == 0f ? 1f
                : 1f - Flicker[slot] * UnityEngine.Mathf.PerlinNoise(now * 14f, slot * 3.7f);
            // Blink gets the age since Born, so a delayed flash starts its switching when it
            // appears.
            light.m_intensity = Peak[slot] * Strength[slot] * envelope * flicker
                * LightSlots.Blink(now - Born[slot], Blink[slot]);
            light.m_position = Positions[slot];
            light.UpdateData();
            light.UpdateTransform();
        }
    }

    /// <summary>Drop every record. Used on level transitions: the engine reclaims the world anyway,
    /// and every light we had parked would still be carrying its last intensity into the next one.</summary>
    public static void Clear()
    {
        // Free, not Forget: live records go back to the engine's pool.
        for (int slot = 0; slot < Capacity; slot++)
            if (Lights[slot] is not null) Free(slot);
    }

    /// <summary>Let go of a slot's record without handing it back: the record already left the
    /// world or is no longer ours.</summary>
    static void Forget(int slot)
    {
        if (Lights[slot] is not null) _live--;
        Lights[slot] = null;
        Used[slot] = Held[slot] = Steady[slot] = Pinned[slot] = false;
        // Invalidates any handle to this slot, even when no record was held.
        Generation[slot]++;
    }

    static void Free(int slot)
    {
        var light = Lights[slot];
        // Forget runs first, so the slot is cleared even when the record is dead and nothing is
        // handed back.
        Forget(slot);
        if (light is null || light == null || !light.m_isInUse) return;
        // One last update at zero, so the record does not go back into the engine's pool
        // still carrying the intensity we left it at and glow unclaimed for a frame.
        light.m_intensity = 0f;
        light.UpdateData();
        FX_Manager.DeallocateFXLight(light);
    }
}
