/*
 * Loads audio libraries and turns their Ogg files into shared Unity clips, a little at a time.
 * Load checks the caller's input, builds the cue catalog, registers the library and queues a
 * Loading job. Tick is polled repeatedly and advances only the active job by one step. For each
 * catalog file it reads, validates and hashes the bytes on a background task, checks the budget,
 * then decodes on another task. Decoded files become cached clips or PCM kept for mixing.
 * BuildNext then renders mixed cues, and Complete publishes cue handles. The static byte counters
 * and the hash-keyed Cache are shared by all jobs, and Release keeps them in step with reference
 * counts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace ForgeAudio;

internal static class Assets
{
    /// <summary>
    /// Total budget for decoded audio in bytes. Decoded sizes are counted at 4 bytes per sample,
    /// and both cached clips and PCM held for mixing count towards it.
    /// </summary>
    private const long DecodedLimit = 512L << 20;
    /// <summary>
    /// Total budget for compressed Ogg bytes held by cached clips.
    /// </summary>
    private const long CompressedLimit = 256L << 20;
    /// <summary>
    /// Per-file limit. Prepare checks it from the file length before reading anything.
    /// </summary>
    private const long MaxFileBytes = 64L << 20;
    /// <summary>
    /// Longest clip, in seconds, that Prepare accepts when it validates a file.
    /// </summary>
    private const double MaxSeconds = 3600d;

    /// <summary>
    /// Jobs wait here. Tick works on only one of them at a time, through _active.
    /// </summary>
    private static readonly Queue<Loading> Pending = new();
    /// <summary>
    /// Shared clips keyed by the SHA-256 hex of the file bytes, so identical files in different
    /// libraries share one clip and one budget charge. Mixed-cue leases are never added here.
    /// </summary>
    private static readonly Dictionary<string, ClipLease> Cache = new(StringComparer.Ordinal);
    private static readonly List<AudioLibrary> Libraries = new();
    /// <summary>
    /// Case-insensitive, so identities that differ only in letter case count as duplicates in Load.
    /// </summary>
    private static readonly Dictionary<string, AudioLibrary> ByIdentity = new(StringComparer.OrdinalIgnoreCase);
    private static Loading? _active;

    /// <summary>
    /// Running totals compared against the limits above. They are raised when audio is kept and
    /// lowered by Release, EndMix and FreePcm.
    /// </summary>
    internal static long CompressedBytes, DecodedBytes;

    internal static IReadOnlyList<AudioLibrary> Loaded => Libraries;

    internal static AudioLibrary? Find(string identity)
        => ByIdentity.TryGetValue(identity, out var library) ? library : null;

    /// <summary>
    /// Always returns a library. On any failure the library gets Error, is marked loaded and is
    /// never registered or queued. Otherwise loading continues in Tick. Files takes precedence over
    /// clips, and clips over the folder.
    /// </summary>
    internal static AudioLibrary Load(string identity, string folder, IReadOnlyDictionary<string, string>? files,
        string? cues, IReadOnlyDictionary<string, byte[]>? clips = null, double maxSeconds = MaxSeconds)
    {
        // A null identity still yields a usable object. ValidIdentity below rejects it through the
        // original argument.
        var library = new AudioLibrary(identity ?? "", folder);
        if (files != null)
            library.Files = new Dictionary<string, string>(files, StringComparer.OrdinalIgnoreCase);
        if (clips != null)
            library.Bytes = new Dictionary<string, byte[]>(clips, StringComparer.OrdinalIgnoreCase);

        AudioFailure? failure = null;
        if (!AudioKit.Ready)
            failure = new AudioFailure(AudioError.NotReady,
                "ForgeAudio is not loaded; add [BepInDependency(\"EvtaNix.ForgeCore\")] to your plugin.");
        else if (!AudioKit.OnMainThread)
            failure = new AudioFailure(AudioError.WrongThread,
                "AudioKit.Load must run on the Unity main thread (your plugin's Load).");
        else if (ClipUpload.Failure is { } upload)
            failure = upload;
        else if (!AudioKit.ValidIdentity(identity))
            failure = new AudioFailure(AudioError.InvalidIdentity,
                $"identity '{identity}' must be letters, digits, '.', '_' or '-' (at most 100).");
        else if (ByIdentity.ContainsKey(library.Identity))
            failure = new AudioFailure(AudioError.DuplicateLibrary, $"a library named '{identity}' is already loaded.");
        else if (library.Files != null)
        {
            // Only the form of each path is checked here. A missing file is found later, when
            // Prepare reads it and reports the file as unreadable. The first key with a relative
            // path is named.
            if (library.Files.FirstOrDefault(row => !Path.IsPathFullyQualified(row.Value)).Key is string key)
                failure = new AudioFailure(AudioError.PathOutsideRoot, $"clip '{key}' is not an absolute path.");
        }
        else if (library.Bytes != null)
        {
            // Every in-memory clip is validated up front against the caller's maxSeconds. The
            // first bad clip stops the loop. Prepare validates the bytes again later, against the
            // fixed MaxSeconds.
            foreach (var (key, data) in library.Bytes)
            {
                // A null entry is validated as an empty array, so it is reported as a failure
                // instead of throwing.
                var info = AssetValidation.Ogg(data ?? Array.Empty<byte>(), maxSeconds);
                if (!info.Success)
                {
                    failure = new AudioFailure(info.Error.Code, $"clip '{key}': {info.Error.Detail}");
                    break;
                }
            }
        }
        else if (string.IsNullOrEmpty(folder) || !Path.IsPathFullyQualified(folder))
            failure = new AudioFailure(AudioError.PathOutsideRoot,
                $"audio folder '{folder}' is not an absolute path; pass the folder to AudioKit.Load.");
        else if (!Directory.Exists(folder))
            failure = new AudioFailure(AudioError.InvalidSource, $"audio folder not found: {folder}");

        if (failure == null)
        {
            try
            {
                // The cast lets ?? choose between the two key collections. Reaching this line
                // means one of them is non-null.
                if (library.Files != null || library.Bytes != null)
                    library.Catalog = CueCatalog.Build((IEnumerable<string>?)library.Files?.Keys ?? library.Bytes!.Keys, cues);
                else
                {
                    // In folder mode every file under the root, at any depth, becomes a relative
                    // path. The cue text comes from cues.forge in the root, and the cues argument
                    // is not used.
                    var root = Path.GetFullPath(folder);
                    var relative = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
                        .Select(file => Path.GetRelativePath(root, file)).ToArray();
                    var catalog = Path.Combine(root, "cues.forge");
                    library.Catalog = CueCatalog.Build(relative, File.Exists(catalog) ? File.ReadAllText(catalog) : null);
                }
                // A catalog-level error fails the whole load, just as the checks above do.
                failure = library.Catalog.Error;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                failure = new AudioFailure(AudioError.InvalidSource, $"audio folder unreadable: {ex}");
            }
        }

        if (failure != null)
        {
            // The message is prefixed with the identity. The library is never added to Libraries
            // or Pending, so nothing else frees it.
            library.Error = new AudioFailure(failure.Value.Code, $"{identity}: {failure.Value.Detail} No sounds will play.");
            library.IsLoaded = true;
            AudioLog.Report(library.Error.Value);
            return library;
        }

        // Failures of single cues are logged but do not stop the load. Those cues are skipped
        // later because their names are in Failures.
        foreach (var (cue, error) in library.Catalog.Failures)
            AudioLog.Report(error.Code, $"{identity}: {error.Detail}");

        Libraries.Add(library);
        ByIdentity[library.Identity] = library;
        SyncPlays.Register(library);
        // The job covers Catalog.Files, the list of files that Tick walks in order by Index.
        Pending.Enqueue(new Loading(library, library.Catalog.Files));
        return library;
    }

    internal static void Tick()
    {
        // Promotes the next queued job only when none is active, so jobs load one after another.
        _active ??= Pending.Count == 0 ? null : Pending.Dequeue();
        if (_active is not { } r)
            return;
        if (r.Library.IsDisposed)
        {
            Abort(r);
            return;
        }

        // All files have been handled, so each later tick makes one mixing step until BuildNext
        // reports that no cue is left.
        if (r.Index == r.Files.Length)
        {
            if (BuildNext(r))
                Complete(r);
            return;
        }

        var file = r.File;
        try
        {
            // A file can be needed as PCM for mixed cues, as a clip for direct cues, or both.
            var neededDecoded = r.MixedFiles.Contains(file);
            var wantsClip = r.DirectFiles.Contains(file);
            if (r.Ready == null)
            {
                // Prepare is started once and then polled on later ticks, so the main thread never
                // waits on file reads.
                r.Preparing ??= Task.Run(() => Prepare(r.Library, file, r.Cancel.Token));
                if (!r.Preparing.IsCompleted)
                    return;
                r.Ready = r.Preparing.GetAwaiter().GetResult();
                r.Preparing = null;
                if (r.Ready.Failure is { } failure)
                {
                    Fail(r, failure);
                    return;
                }

                // A cached clip holds no PCM, so it can be reused without decoding only when no
                // mix needs this file.
                if (wantsClip && !neededDecoded && Cache.TryGetValue(r.Ready.Hash, out var reused))
                {
                    reused.References++;
                    Accept(r, reused);
                    return;
                }
                var info = r.Ready.Info;
                // Counts the decoded copies this file would add: one for PCM if mixed, one for a
                // new clip if not cached. Example: a 10 MB file that is both mixed and direct and
                // not cached reserves 20 MB. The counters themselves change only after decoding.
                var decoded = (neededDecoded ? 1 : 0) + (wantsClip && !Cache.ContainsKey(r.Ready.Hash) ? 1 : 0);
                if (DecodedBytes + decoded * (long)info.DecodedBytes > DecodedLimit
                    || CompressedBytes + r.Ready.Data.Length > CompressedLimit)
                {
                    Fail(r, new AudioFailure(AudioError.AssetLimit,
                        $"the audio cache is full ({DecodedLimit >> 20} MiB decoded / {CompressedLimit >> 20} MiB compressed in total)."));
                    return;
                }
            }

            if (r.Decoding == null)
            {
                var prepared = r.Ready;
                var token = r.Cancel.Token;
                // The task captures locals because Next clears r.Ready while the task may still
                // run.
                r.Decoding = Task.Run(() => VorbisDecode.Decode(prepared.Data, prepared.Info, token));
                return;
            }
            if (!r.Decoding.IsCompleted)
                return;
            var audio = r.Decoding.GetAwaiter().GetResult();
            r.Decoding = null;
            if (neededDecoded)
            {
                // The PCM stays in r.Pcm until EndMix or FreePcm frees it.
                r.Pcm[file] = audio;
                DecodedBytes += audio.Samples.Length * 4L;
            }
            if (!wantsClip)
            {
                Next(r);
                return;
            }

            // Reached when the file was decoded for mixing but its clip is already cached. Only
            // another reference is taken, and the new decode serves the mix alone.
            if (Cache.TryGetValue(r.Ready.Hash, out var lease))
            {
                lease.References++;
                Accept(r, lease);
                return;
            }

            var clip = MakeClip($"{r.Library.Identity}/{CueCatalog.CueName(file)}", audio);
            // The lease starts with one reference, held by this library through Accept.
            var fresh = new ClipLease(r.Ready.Hash, clip, r.Ready.Data.Length, (long)audio.Frames * audio.Channels * 4L)
            {
                References = 1
            };
            Cache.Add(fresh.Key, fresh);
            CompressedBytes += fresh.CompressedBytes;
            DecodedBytes += fresh.DecodedBytes;
            Accept(r, fresh);
        }
        catch (OperationCanceledException)
        {
            // Cancellation comes from Abort's token and ends the whole job, not only this file.
            Abort(r);
        }
        catch (Exception ex)
        {
            // Any other error fails only the current file, and the job moves on.
            Fail(r, new AudioFailure(AudioError.DecodeFailed, ex.ToString()));
        }
    }

    /// <summary>
    /// Creates a non-streaming clip and checks that Unity kept the decoded shape. On any mismatch
    /// the clip is destroyed and the exception rethrown, so no clip leaks.
    /// </summary>
    private static UnityEngine.AudioClip MakeClip(string name, DecodedAudio audio)
    {
        var clip = UnityEngine.AudioClip.Create(name, audio.Frames, audio.Channels, audio.SampleRate, false)
            ?? throw new InvalidDataException("Unity returned no clip.");
        try
        {
            ClipUpload.SetData(clip, audio);
            if (clip.samples != audio.Frames || clip.channels != audio.Channels)
                throw new InvalidDataException("Unity clip size disagrees with the decoded audio.");
            // Length tolerance is 1% plus 1 ms. Example: 48000 frames at 48000 Hz expect 1 s and
            // allow 0.011 s of difference.
            var expected = audio.Frames / (double)audio.SampleRate;
            if (clip.frequency != audio.SampleRate
                || Math.Abs(clip.length - expected) > expected * 0.01 + 0.001)
                throw new InvalidDataException($"Unity clip plays at {clip.frequency} Hz for {clip.length.ToString("F3", CultureInfo.InvariantCulture)} s, "
                    + $"but the audio is {audio.SampleRate} Hz for {expected.ToString("F3", CultureInfo.InvariantCulture)} s, so it would play at the wrong speed.");
        }
        catch
        {
            UnityEngine.Object.Destroy(clip);
            throw;
        }
        return clip;
    }

    /// <summary>
    /// One step of the mixing phase per call, driven by fields in r. It returns true only when the
    /// queue of cues is empty.
    /// </summary>
    private static bool BuildNext(Loading r)
    {
        var library = r.Library;
        if (r.Todo == null)
        {
            // Built once: every non-direct cue whose files all loaded, ordered by name. PcmUsers
            // counts how many queued cues use each file, so its PCM can be freed after the last
            // one.
            r.Todo = new Queue<CueDefinition>(library.Catalog!.Cues.Values
                .Where(definition => !definition.IsDirect && !definition.Clips.Any(r.Failed.ContainsKey))
                .OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase));
            foreach (var file in r.Todo.SelectMany(t => t.Clips))
                r.PcmUsers[file] = r.PcmUsers.GetValueOrDefault(file) + 1;
        }

        var cue = r.MixCue;
        try
        {
            if (cue == null)
            {
                if (r.Todo.Count == 0)
                    return true;
                // Profiles times variants gives the renders for this cue. Example: 2 profiles with
                // 3 variants need 6 renders, one completed per call.
                cue = r.MixCue = r.Todo.Dequeue();
                r.MixProfiles = CueMix.Profiles(cue);
                r.MixVariants = CueMix.Variants(cue);
                r.MixClips = new ClipLease[r.MixProfiles.Length][];
                r.MixProfile = r.MixVariant = 0;
            }

            // Silent profiles get no render, and their rows in MixClips stay null.
            while (r.MixProfile < r.MixProfiles.Length && r.MixProfiles[r.MixProfile].Silent)
                r.MixProfile++;
            if (r.MixProfile == r.MixProfiles.Length)
            {
                // Every profile is done, so the grid is kept for Complete and the cue's PCM
                // references are released.
                r.Mixed[cue.Name] = (r.MixProfiles, r.MixClips);
                EndMix(r);
                return false;
            }

            if (r.Mixing == null)
            {
                var profile = r.MixProfiles[r.MixProfile];
                var variant = r.MixVariant;
                var pcm = r.Pcm;
                // The render reads r.Pcm through a captured reference. A missing file raises
                // KeyNotFoundException, which the catch below handles.
                r.Mixing = Task.Run(() => CueMix.Render(cue, profile, variant, file => pcm[file]));
                return false;
            }

            if (!r.Mixing.IsCompleted)
                return false;
            var task = r.Mixing;
            r.Mixing = null;
            var mixed = task.GetAwaiter().GetResult();
            // Over budget: the cue is reported and every clip already rendered for it is released,
            // so it is skipped entirely.
            if (!CueMix.Fits(DecodedBytes, mixed, DecodedLimit))
            {
                Report(library, cue, new AudioFailure(AudioError.AssetLimit,
                    "the mix would exceed the audio cache (" + (DecodedLimit >> 20) + " MiB decoded in total)."));
                DropMixed(r);
                EndMix(r);
                return false;
            }

            var audio = new DecodedAudio(mixed.Samples, mixed.Channels, mixed.SampleRate);
            var name = $"{cue.Name}#{r.MixProfile}.{r.MixVariant}";
            var clip = MakeClip($"{library.Identity}/{name}", audio);
            // Mixed leases have no compressed bytes and a key of their own. They are not cached
            // and are only ever used by this library.
            var lease = new ClipLease($"mix:{library.Identity}/{name}", clip, 0, (long)audio.Samples.Length * 4)
            {
                References = 1
            };
            DecodedBytes += lease.DecodedBytes;
            library.Assets.Add(lease);
            // Each profile's row is created when its first variant is finished.
            var row = r.MixClips[r.MixProfile] ??= new ClipLease[r.MixVariants];
            row[r.MixVariant] = lease;
            // Advances variant first, then profile.
            if (++r.MixVariant == r.MixVariants)
            {
                r.MixVariant = 0;
                r.MixProfile++;
            }
        }
        catch (Exception ex) when (ex is InvalidDataException or KeyNotFoundException or ArgumentException)
        {
            Report(library, cue!, new AudioFailure(AudioError.DecodeFailed,
                $"{library.Identity}: cue '{cue!.Name}' cannot be mixed: {ex}"));
            DropMixed(r);
            EndMix(r);
        }
        return false;
    }

    /// <summary>
    /// Frees every clip rendered so far for the current cue. With one reference each, Release
    /// destroys them.
    /// </summary>
    private static void DropMixed(Loading r)
    {
        foreach (var row in r.MixClips)
        {
            if (row != null)
                foreach (var lease in row)
                    if (lease != null)
                    {
                        r.Library.Assets.Remove(lease);
                        Release(lease);
                    }
        }
    }

    private static void Report(AudioLibrary library, CueDefinition cue, AudioFailure failure)
    {
        // Limit messages lack the library and cue names, so they are wrapped. DecodeFailed
        // messages already contain them.
        if (failure.Code == AudioError.AssetLimit)
            failure = new AudioFailure(failure.Code,
                $"{library.Identity}: cue '{cue.Name}' cannot be mixed: {failure.Detail}");
        // Complete skips any cue listed in Failures.
        library.Catalog!.Failures[cue.Name] = failure;
        AudioLog.Report(failure);
    }

    private static void EndMix(Loading r)
    {
        // The counts here match the ones set up in BuildNext, so a file's PCM is freed as soon as
        // the last queued cue using it finishes.
        foreach (var file in r.MixCue!.Clips)
        {
            var users = r.PcmUsers[file] -= 1;
            if (users == 0 && r.Pcm.Remove(file, out var audio))
                DecodedBytes -= audio.Samples.Length * 4L;
        }

        // Clearing MixCue makes the next call dequeue another cue.
        r.MixCue = null;
        r.MixClips = [];
    }

    /// <summary>
    /// Removes whatever PCM is still held from the budget. The dictionary is replaced rather than
    /// emptied, so a render that still holds the old reference is unaffected.
    /// </summary>
    private static void FreePcm(Loading r)
    {
        foreach (var audio in r.Pcm.Values)
            DecodedBytes -= audio.Samples.Length * 4L;
        r.Pcm = new Dictionary<string, DecodedAudio>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Runs on a thread pool thread. Failures come back inside Prepared; only cancellation is
    /// thrown, and Tick turns it into Abort. The token is checked only at the start.
    /// </summary>
    private static Prepared Prepare(AudioLibrary library, string file, CancellationToken cancellation)
    {
        var prepared = new Prepared();
        try
        {
            cancellation.ThrowIfCancellationRequested();
            byte[] data;
            // In-memory mode applies only when no Files map was given, matching the precedence
            // used in Load.
            if (library.Files == null && library.Bytes != null)
                data = library.Bytes[file];
            else
            {
                var path = library.PathOf(file);
                if (new FileInfo(path).Length > MaxFileBytes)
                {
                    prepared.Failure = new AudioFailure(AudioError.AssetLimit, "file exceeds 64 MiB.");
                    return prepared;
                }
                data = File.ReadAllBytes(path);
            }

            var info = AssetValidation.Ogg(data, MaxSeconds);
            if (!info.Success)
            {
                prepared.Failure = info.Error;
                return prepared;
            }

            prepared.Data = data;
            prepared.Info = info.Value;
            // The hash is the Cache key shared across libraries.
            prepared.Hash = Convert.ToHexString(SHA256.HashData(data));
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            prepared.Failure = new AudioFailure(AudioError.InvalidSource, "unreadable: " + ex);
        }
        return prepared;
    }

    /// <summary>
    /// Each Accept stands for one reference to the lease, and ReleaseLibrary releases it through
    /// library.Assets.
    /// </summary>
    private static void Accept(Loading r, ClipLease lease)
    {
        r.Clips[r.File] = lease;
        r.Library.Assets.Add(lease);
        Next(r);
    }

    private static void Fail(Loading r, AudioFailure failure)
    {
        // Complete uses these entries to mark every cue that needs this file as unavailable.
        r.Failed[r.File] = new AudioFailure(failure.Code, r.File + ": " + failure.Detail);
        Next(r);
    }

    /// <summary>
    /// Clears the per-file state so the next tick starts the next file from the beginning.
    /// </summary>
    private static void Next(Loading r)
    {
        r.Ready = null;
        r.Preparing = null;
        r.Decoding = null;
        r.Index++;
    }

    private static void Complete(Loading r)
    {
        var library = r.Library;
        // Iterates a snapshot of the cues while Failures is updated. A cue becomes available only
        // when none of its files failed.
        foreach (var cue in library.Catalog!.Cues.Values.ToArray())
        {
            if (library.Catalog.Failures.ContainsKey(cue.Name))
                continue;
            var missing = cue.Clips.FirstOrDefault(r.Failed.ContainsKey);
            if (missing != null)
            {
                var failure = r.Failed[missing];
                library.Catalog.Failures[cue.Name] = failure;
                AudioLog.Report(failure.Code, $"{library.Identity}: cue '{cue.Name}' unavailable, {failure.Detail}");
                continue;
            }
            var bus = library.Catalog.Buses[cue.Bus];
            if (cue.IsDirect)
            {
                // A direct cue plays its first layer's clips under one profile that covers every
                // value, from 0 to infinity.
                var clips = cue.Layers[0].Clips.Select(file => r.Clips[file]).ToArray();
                library.Cues[cue.Name] = new CueHandle(library, cue, bus,
                    [new MixProfile(0, float.PositiveInfinity, 1)], [clips]);
                continue;
            }
            // A mixed cue missing from Mixed was dropped while mixing and gets no handle.
            if (r.Mixed.TryGetValue(cue.Name, out var mixed))
                library.Cues[cue.Name] = new CueHandle(library, cue, bus, mixed.Profiles, mixed.Clips);
        }

        foreach (var cue in library.Cues.Values)
        {
            var key = SyncKey.Of(cue.Definition.Name);
            // When two cues map to the same network key, the cue seen first keeps it. The later
            // cue still plays locally but is left out of CueKeys.
            if (library.CueKeys.TryGetValue(key, out var taken))
            {
                AudioLog.Report(AudioError.InvalidSettings,
                    $"{library.Identity}: cues '{taken.Definition.Name}' and '{cue.Definition.Name}' have the same network name; '{cue.Definition.Name}' is not played for other players.");
                continue;
            }
            library.CueKeys[key] = cue;
        }
        // Loading is finished, so the leftover PCM and the source bytes are released and the next
        // queued job can start.
        FreePcm(r);
        library.Bytes = null;
        library.IsLoaded = true;
        _active = null;
        r.Cancel.Dispose();
    }

    /// <summary>
    /// Cancelling lets a running Prepare or Decode stop at its next token check. Leases already
    /// added to library.Assets stay there until ReleaseLibrary.
    /// </summary>
    private static void Abort(Loading r)
    {
        r.Cancel.Cancel();
        FreePcm(r);
        if (ReferenceEquals(_active, r))
            _active = null;
        r.Library.IsLoaded = true;
    }

    /// <summary>
    /// Only the active job is aborted here. A job still in Pending is aborted by Tick when it
    /// reaches it and the library reports IsDisposed.
    /// </summary>
    internal static void ReleaseLibrary(AudioLibrary library)
    {
        if (ReferenceEquals(_active?.Library, library))
            Abort(_active!);
        foreach (var lease in library.Assets)
            Release(lease);
        library.Assets.Clear();
        library.Cues.Clear();
        library.CueKeys.Clear();
        Libraries.Remove(library);
        // The identity entry is removed only if it still points to this very library.
        if (ByIdentity.TryGetValue(library.Identity, out var current) && ReferenceEquals(current, library))
            ByIdentity.Remove(library.Identity);
        SyncPlays.Forget(library);
    }

    /// <summary>
    /// Drops one reference. At zero the lease leaves the cache and the totals, and its clip is
    /// destroyed unless Unity has already collected it.
    /// </summary>
    private static void Release(ClipLease lease)
    {
        if (--lease.References != 0)
            return;

        Cache.Remove(lease.Key);
        CompressedBytes -= lease.CompressedBytes;
        DecodedBytes -= lease.DecodedBytes;
        if (lease.Clip != null && !lease.Clip.WasCollected)
            UnityEngine.Object.Destroy(lease.Clip);
    }

    /// <summary>
    /// The first loop ends only if each Dispose removes its library from Libraries. Queued and
    /// active jobs are then aborted.
    /// </summary>
    internal static void Clear()
    {
        while (Libraries.Count != 0)
            Libraries[^1].Dispose();
        while (Pending.Count != 0)
            Abort(Pending.Dequeue());
        if (_active != null)
            Abort(_active);
    }

    /// <summary>
    /// Mutable state of one library's load, read and advanced by Tick and BuildNext across many
    /// ticks.
    /// </summary>
    private sealed class Loading
    {
        internal readonly AudioLibrary Library;
        internal readonly string[] Files;
        internal readonly HashSet<string> DirectFiles;
        internal readonly HashSet<string> MixedFiles;
        internal readonly CancellationTokenSource Cancel = new();
        internal readonly Dictionary<string, ClipLease> Clips = new(StringComparer.OrdinalIgnoreCase);
        internal readonly Dictionary<string, AudioFailure> Failed = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Not readonly, because FreePcm replaces it with an empty dictionary.
        /// </summary>
        internal Dictionary<string, DecodedAudio> Pcm = new(StringComparer.OrdinalIgnoreCase);
        internal readonly Dictionary<string, int> PcmUsers = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Rendered grids per cue name, indexed by profile and then variant, for Complete to turn
        /// into handles.
        /// </summary>
        internal readonly Dictionary<string, (MixProfile[] Profiles, ClipLease[][] Clips)> Mixed = new(StringComparer.OrdinalIgnoreCase);
        internal Queue<CueDefinition>? Todo;
        internal CueDefinition? MixCue;
        internal MixProfile[] MixProfiles = [];
        internal int MixVariant, MixVariants;
        internal ClipLease[][] MixClips = [];
        internal Task<MixedAudio>? Mixing;
        /// <summary>
        /// Position in Files. It equals Files.Length once the mixing phase begins.
        /// </summary>
        internal int Index;
        internal Task<Prepared>? Preparing;
        internal Prepared? Ready;
        internal Task<DecodedAudio>? Decoding;
        internal int MixProfile;

        internal Loading(AudioLibrary library, string[] files)
        {
            Library = library;
            Files = files;
            DirectFiles = library.Catalog!.DirectFiles;
            MixedFiles = library.Catalog.MixedFiles;
        }

        /// <summary>
        /// Valid only while Index is below Files.Length.
        /// </summary>
        internal string File => Files[Index];
    }

    /// <summary>
    /// Result of Prepare. When Failure is set, the other fields keep their defaults.
    /// </summary>
    private sealed class Prepared
    {
        internal byte[] Data = [];
        internal string Hash = "";
        internal OggInfo Info;
        internal AudioFailure? Failure;
    }
}
