using System.Collections.Concurrent;
using ForgeCore;
using UnityEngine;

namespace ForgeAudio;

/// <summary>The voice engine: starts cues as Unity audio sources, keeps each voice's gain,
/// position and limits up to date every frame, and ends voices with their reason.</summary>
internal static class Engine
{
    private static readonly List<Playback> Voices = new();
    private static readonly ConcurrentQueue<AudioLibrary> Disposals = new();
    private static readonly ConcurrentQueue<AudioHandle> Ended = new();
    private static readonly PlayOptions Defaults = new();
    private static readonly System.Random Random = new();
    private static long _generation;
    private static bool _dispatching;

    /// <summary>Set by Unity's device-change callback, on any thread; the next Tick ends every
    /// voice, whose sources the device change has cut.</summary>
    internal static volatile bool DeviceChanged;

    /// <summary>A cue played by a mod on this machine.</summary>
    internal static PlayResult Play(AudioLibrary library, string cue, EmitterKind kind, Vector3 position, Transform? follow, PlayOptions? options)
    {
        options ??= Defaults;
        if (!AudioKit.OnMainThread)
            return Reject(library, cue, AudioError.WrongThread, "Play must be called on the Unity main thread after the kit started.");
        if (library.IsDisposed) return Reject(library, cue, AudioError.LibraryDisposed, "the library was disposed.");
        if (library.Error is { } error) return new PlayResult(PlayStatus.Rejected, null, error);
        if (!library.IsLoaded) return new PlayResult(PlayStatus.Rejected, null, new AudioFailure(AudioError.NotReady, $"{library.Identity} is still loading."));
        if (cue is null || !library.Cues.TryGetValue(cue, out var handle))
            return Reject(library, cue, AudioError.CueNotFound, "no such cue (or it failed to load).");
        if (kind == EmitterKind.Attached && NativeObjects.Gone(follow)) return TargetGone(library, cue);
        if (!float.IsFinite(options.Gain) || options.Gain < 0 || options.Pitch is { } p && !(p >= 0.25f && p <= 4f)
            || !float.IsFinite(options.StartSeconds) || options.StartSeconds < 0 || options.Variant is { } v && (v < 0 || v >= handle.Variants))
            return Reject(library, cue, AudioError.InvalidOptions, "gain must be 0 or more, pitch 0.25 to 4, start seconds 0 or more, and the variant one of the cue's.");

        var definition = handle.Definition;
        var request = new PlayRequest
        {
            Gain = options.Gain,
            CueGain = Between(definition.GainMin, definition.Gain),
            Pitch = options.Pitch ?? Between(definition.PitchMin, definition.PitchMax),
            StartSeconds = options.StartSeconds,
            Variant = options.Variant ?? PickVariant(handle),
            Dimension = options.Dimension ?? 0,
            FixedDimension = options.Dimension.HasValue,
            IsSelf = options.IsSelf,
            Prewarm = options.Prewarm,
            Emitter = options.Emitter,
        };
        return Start(handle, kind, position, follow, request, true);
    }

    /// <summary>A play of another player's, or one whose values are already chosen.</summary>
    internal static PlayResult Play(CueHandle handle, EmitterKind kind, Vector3 position, PlayRequest request) =>
        Start(handle, kind, position, null, request, false);

    /// <summary>A refused play, reported once per library, cue and reason.</summary>
    private static PlayResult Reject(AudioLibrary library, string? cue, AudioError code, string detail)
    {
        var failure = new AudioFailure(code, $"{library.Identity}: cue '{cue}': {detail}");
        AudioLog.Report("play-" + code + "-" + library.Identity + "/" + cue, failure.Code, failure.Detail!);
        return new PlayResult(PlayStatus.Rejected, null, failure);
    }

    private static float Between(float min, float max) => min == max ? min : min + (float)Random.NextDouble() * (max - min);

    /// <summary>A random variant, never the last one twice running when there is a choice.</summary>
    private static int PickVariant(CueHandle handle)
    {
        if (handle.Variants <= 1) return 0;
        var variant = Random.Next(handle.Variants - 1);
        return variant >= handle.LastVariant && handle.LastVariant >= 0 ? variant + 1 : variant;
    }

    private static PlayResult Start(CueHandle handle, EmitterKind kind, Vector3 position, Transform? follow, PlayRequest request, bool local)
    {
        var library = handle.Library;
        var definition = handle.Definition;
        if (!GameContext.HasListener)
            return new PlayResult(PlayStatus.Rejected, null, new AudioFailure(AudioError.ListenerUnavailable, "nothing is listening (out of a level, or during a checkpoint recall)."));
        var now = GameContext.Now;
        if (!request.Prewarm && now < handle.NextAllowed) return new PlayResult(PlayStatus.Throttled);

        // What the other players are sent: where the caller played it, before this player's place.
        var sentKind = kind;
        var sentPosition = kind == EmitterKind.Attached ? follow!.position : position;

        // The cue's place for this player overrides how the caller played it.
        switch (request.IsSelf ? definition.SelfPlace : definition.OtherPlace)
        {
            case Place.TwoD:
                kind = EmitterKind.TwoD;
                follow = null;
                break;
            case Place.World when kind == EmitterKind.Attached:
                position = follow!.position;
                kind = EmitterKind.Positioned;
                follow = null;
                break;
        }

        if (kind == EmitterKind.Attached) position = follow!.position;
        var distance = kind == EmitterKind.TwoD ? 0f : Vector3.Distance(position, GameContext.Ear);
        var space = definition.Space;
        var beyond = kind != EmitterKind.TwoD && distance > space.Far;
        var profile = ProfileAt(handle, distance);
        if (beyond && space.Cull || handle.Profiles[profile].Silent) return new PlayResult(PlayStatus.DistanceCulled);
        var lease = handle.Clips[profile][request.Variant % handle.Clips[profile].Length];
        if (!definition.Loop && request.StartSeconds >= lease.Clip.length)
            return Reject(library, definition.Name, AudioError.InvalidOptions, "start seconds lie past the clip's end.");

        var emitter = request.Emitter ?? follow;
        if (!MakeRoom(handle, emitter)) return new PlayResult(PlayStatus.BudgetRejected);

        var audio = new AudioHandle(Interlocked.Increment(ref _generation));
        var voice = new Playback
        {
            State = beyond ? PlaybackState.Virtualized : PlaybackState.Playing,
            Handle = audio,
            Cue = handle,
            Lease = lease,
            Kind = kind,
            Position = position,
            Follow = follow,
            Emitter = emitter,
            Request = request,
            Started = now,
        };
        // A 2D voice is heard in every dimension; a placed one only in its own.
        if (kind != EmitterKind.TwoD && !request.FixedDimension) voice.Request.Dimension = GameContext.DimensionAt(position);
        var seconds = definition.MaxSeconds > 0 ? Math.Min(lease.Clip.length, definition.MaxSeconds) : lease.Clip.length;
        voice.Length = definition.Loop ? double.PositiveInfinity : (seconds - request.StartSeconds) / request.Pitch;
        audio.Playback = voice;
        handle.NextAllowed = now + definition.MinInterval;
        handle.LastVariant = request.Variant;
        Voices.Add(voice);
        if (!beyond) Realize(voice, now);
        Apply(voice, now, DuckGains());

        if (local && request.IsSelf && !request.Prewarm) SyncPlays.Send(handle, sentKind, sentPosition, voice.Request);
        if (Recording.Watched && !request.Prewarm)
            Recording.Sound(new ShownSound(handle.RecordingName, kind switch { EmitterKind.TwoD => ShownPlace.TwoD, EmitterKind.Positioned => ShownPlace.World, _ => ShownPlace.Attached },
                position, request.Variant, request.Pitch, request.Gain * request.CueGain, request.IsSelf, audio.Generation));
        return new PlayResult(beyond ? PlayStatus.Virtualized : PlayStatus.Played, audio);
    }

    private static int ProfileAt(CueHandle handle, float distance)
    {
        for (var i = 0; i < handle.Profiles.Length; i++)
            if (handle.Profiles[i].Holds(distance)) return i;
        return handle.Profiles.Length - 1;
    }

    /// <summary>Frees a seat for one more voice of the cue: the cue's oldest voice goes when the cue
    /// or its emitter is at its limit; the bus's lowest-priority, oldest voice at or below this
    /// cue's priority goes when the bus is full. False when the bus has no such voice.</summary>
    private static bool MakeRoom(CueHandle handle, object? emitter)
    {
        var definition = handle.Definition;
        var bus = handle.Bus;
        if (bus.Seats > 0)
        {
            Playback? weakest = null;
            var seated = 0;
            foreach (var voice in Voices)
            {
                if (voice.Cue.Library != handle.Library || voice.Cue.Bus != bus) continue;
                seated++;
                if (voice.Cue.Definition.Priority <= definition.Priority && (weakest == null || voice.Cue.Definition.Priority < weakest.Cue.Definition.Priority))
                    weakest = voice;
            }

            if (seated >= bus.Seats)
            {
                if (weakest == null) return false;
                End(weakest, EndReason.PushedOut);
            }
        }

        if (emitter != null && Count(voice => voice.Cue == handle && Equals(voice.Emitter, emitter)) >= definition.MaxPerEmitter)
            End(Voices.First(voice => voice.Cue == handle && Equals(voice.Emitter, emitter)), EndReason.Stolen);
        if (Count(voice => voice.Cue == handle) >= definition.MaxVoices)
            End(Voices.First(voice => voice.Cue == handle), EndReason.Stolen);
        return true;
    }

    private static int Count(Func<Playback, bool> match)
    {
        var count = 0;
        foreach (var voice in Voices)
            if (match(voice)) count++;
        return count;
    }

    /// <summary>Gives a voice its Unity source, playing from where its clock stands.</summary>
    private static void Realize(Playback voice, double now)
    {
        var definition = voice.Cue.Definition;
        var space = definition.Space;
        var host = new GameObject("ForgeAudio " + voice.Cue.Library.Identity + "/" + definition.Name);
        var source = host.AddComponent<AudioSource>();
        source.clip = voice.Lease.Clip;
        source.loop = definition.Loop;
        source.pitch = voice.Request.Pitch;
        source.spatialBlend = voice.Kind == EmitterKind.TwoD ? 0f : space.Blend;
        source.dopplerLevel = space.Doppler;
        source.spread = space.Spread;
        // The engine applies the distance curve itself; Unity's own rolloff only starts past far.
        source.minDistance = space.Far;
        source.maxDistance = space.Far * 2f;
        source.playOnAwake = false;
        host.transform.position = voice.Position;
        source.time = (float)voice.ClipTime(now);
        source.volume = 0f;
        source.Play();
        voice.Host = host;
        voice.Source = source;
        voice.State = voice.State == PlaybackState.Fading ? PlaybackState.Fading : PlaybackState.Playing;
    }

    /// <summary>Takes a voice's Unity source away; its clock runs on.</summary>
    private static void Virtualize(Playback voice)
    {
        Release(voice);
        if (voice.State != PlaybackState.Fading) voice.State = PlaybackState.Virtualized;
    }

    private static void Release(Playback voice)
    {
        if (voice.Source != null && !voice.Source.WasCollected) voice.Source.Stop();
        if (voice.Host != null && !voice.Host.WasCollected) UnityEngine.Object.Destroy(voice.Host);
        voice.Source = null;
        voice.Host = null;
    }

    /// <summary>How far each category is ducked by the voices playing now.</summary>
    private static float[] DuckGains()
    {
        var gains = new float[9];
        Array.Fill(gains, 1f);
        foreach (var voice in Voices)
        {
            var bus = voice.Cue.Bus;
            if (bus.DuckMask == 0) continue;
            var gain = MathF.Pow(10f, bus.DuckDb / 20f);
            for (var category = 0; category < 9; category++)
                if ((bus.DuckMask & (1 << category)) != 0 && gain < gains[category]) gains[category] = gain;
        }

        return gains;
    }

    /// <summary>The voice's gain now: the caller's and the cue's, the layer's and the bus's, the
    /// player's volumes, distance, ducking, occlusion, fade, and whether the ear is in the voice's
    /// dimension.</summary>
    private static void Apply(Playback voice, double now, float[] ducks)
    {
        var definition = voice.Cue.Definition;
        var bus = voice.Cue.Bus;
        var gain = voice.Request.Gain * voice.Request.CueGain * bus.Gain * GameContext.Volume(bus.Category) * ducks[(int)bus.Category];
        if (definition.IsDirect) gain *= definition.Layers[0].Gain;
        if (voice.Kind != EmitterKind.TwoD)
        {
            var distance = Vector3.Distance(voice.Position, GameContext.Ear);
            gain *= definition.Space.Curve.GainAt(distance, definition.Space.Near, definition.Space.Far);
            if (voice.Request.Dimension != GameContext.Dimension) gain = 0f;
            if (definition.Environment && now >= voice.NextOcclusion)
            {
                voice.NextOcclusion = now + 0.25;
                voice.Occluded = GameContext.Occluded(voice.Position, voice.Follow!);
            }

            // Through a wall a voice is heard at half its gain (-6 dB).
            if (definition.Environment && voice.Occluded) gain *= 0.5f;
        }

        if (voice.State == PlaybackState.Fading)
            gain *= voice.FadeSeconds <= 0 ? 0f : (float)Math.Clamp(1 - (now - voice.FadeStarted) / voice.FadeSeconds, 0, 1);
        voice.Volume = Math.Clamp(gain, 0f, 1f);
        if (voice.Source != null)
        {
            voice.Source.volume = voice.Volume;
            voice.Host!.transform.position = voice.Position;
        }
    }

    /// <summary>Ends a voice now, with its reason; its handle reports it.</summary>
    private static void End(Playback voice, EndReason reason)
    {
        Voices.Remove(voice);
        Release(voice);
        voice.State = PlaybackState.Ended;
        voice.Handle.Finish(reason);
    }

    /// <summary>Stops a voice (at once, or over a fade) or sets its gain.</summary>
    internal static bool Control(AudioHandle handle, float value, ControlKind kind)
    {
        if (!AudioKit.OnMainThread)
        {
            AudioLog.Report("control-thread", AudioError.WrongThread, "A voice can only be stopped or changed on the Unity main thread.");
            return false;
        }

        var voice = handle.Playback;
        if (voice == null || voice.State == PlaybackState.Ended) return false;
        if (kind == ControlKind.Gain)
        {
            if (!float.IsFinite(value) || value < 0)
            {
                AudioLog.Report("control-gain", AudioError.InvalidOptions, "A voice's gain must be 0 or more.");
                return false;
            }

            voice.Request.Gain = value;
            Apply(voice, GameContext.Now, DuckGains());
            return true;
        }

        // A fade that is not a positive number stops at once.
        if (!(value > 0) || !float.IsFinite(value))
        {
            End(voice, EndReason.Stopped);
            return true;
        }

        // A second fade does not restart the first.
        if (voice.State == PlaybackState.Fading) return true;
        voice.State = PlaybackState.Fading;
        voice.FadeStarted = GameContext.Now;
        voice.FadeSeconds = value;
        return true;
    }

    /// <summary>A handle has ended: its Ended listeners run on the main thread, now or at the next
    /// Tick.</summary>
    internal static void NotifyEnded(AudioHandle handle)
    {
        Ended.Enqueue(handle);
        if (AudioKit.OnMainThread) DispatchEnded();
    }

    private static void DispatchEnded()
    {
        // A listener that ends another voice queues it; the running dispatch takes it next.
        if (_dispatching) return;
        _dispatching = true;
        try
        {
            while (Ended.TryDequeue(out var handle)) handle.DispatchEnded();
        }
        finally { _dispatching = false; }
    }

    /// <summary>Stops every voice of a library.</summary>
    internal static void StopLibrary(AudioLibrary library, float fadeSeconds)
    {
        foreach (var voice in Voices.ToArray())
            if (voice.Cue.Library == library) Control(voice.Handle, fadeSeconds, ControlKind.Stop);
    }

    /// <summary>A dispose from another thread, run by the next Tick.</summary>
    internal static void QueueDispose(AudioLibrary library) => Disposals.Enqueue(library);

    /// <summary>Ends the library's voices, then gives its clips back.</summary>
    internal static void DisposeLibrary(AudioLibrary library)
    {
        foreach (var voice in Voices.ToArray())
            if (voice.Cue.Library == library) End(voice, EndReason.LibraryDisposed);
        library.ResetPrewarm();
        Assets.ReleaseLibrary(library);
    }

    /// <summary>A play on an object that is gone.</summary>
    internal static PlayResult TargetGone(AudioLibrary library, string cue) =>
        new(PlayStatus.Rejected, null, new AudioFailure(AudioError.TargetDestroyed, $"{library.Identity}: cue '{cue}' was played on an object that is gone."));

    /// <summary>Once a frame, after the context: queued disposes, a device change, then every
    /// voice's end, fade, place and gain.</summary>
    internal static void Tick()
    {
        while (Disposals.TryDequeue(out var library)) library.Dispose();
        if (DeviceChanged)
        {
            DeviceChanged = false;
            Clear(EndReason.DeviceChanged);
        }

        var now = GameContext.Now;
        foreach (var voice in Voices.ToArray())
        {
            if (voice.State == PlaybackState.Ended) continue;
            if (voice.Kind == EmitterKind.Attached)
            {
                if (NativeObjects.Gone(voice.Follow)) { End(voice, EndReason.TargetDestroyed); continue; }
                voice.Position = voice.Follow.position;
            }

            if (now - voice.Started >= voice.Length) { End(voice, EndReason.Completed); continue; }
            if (voice.State == PlaybackState.Fading && now - voice.FadeStarted >= voice.FadeSeconds) { End(voice, EndReason.Stopped); continue; }

            // Past far a voice that is not culled goes on without a source, and comes back within it.
            if (voice.Kind != EmitterKind.TwoD)
            {
                var beyond = Vector3.Distance(voice.Position, GameContext.Ear) > voice.Cue.Definition.Space.Far;
                if (beyond && voice.Source != null) Virtualize(voice);
                else if (!beyond && voice.Source == null) Realize(voice, now);
            }
        }

        var ducks = DuckGains();
        foreach (var voice in Voices) Apply(voice, now, ducks);
        DispatchEnded();
    }

    /// <summary>Ends every voice with the reason.</summary>
    internal static void Clear(EndReason reason)
    {
        while (Voices.Count != 0) End(Voices[^1], reason);
        if (AudioKit.OnMainThread) DispatchEnded();
    }
}
