/*
 * Turns a folder's file listing and the text of its cues.forge into a Catalog of buses, cues and
 * per-name failures. Build sorts the files into Ogg and other audio, parses the JSON, and reads
 * every bus before any cue so each cue can find its bus. A bad bus or a bad file shape fails the
 * whole catalog through Catalog.Error, while a bad cue only adds a failure under its own name. Ogg
 * files that no cue claims and files in other audio formats then get failures too. The private
 * parsers share one rule: an absent field keeps its fallback, and a present one must be of the
 * right kind and within its CueSchema limits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using ForgeCore;

namespace ForgeAudio;

/// <summary>
/// Builds a folder's cue table from its Ogg Vorbis files and its cues.forge.
///
/// cues.forge gives the buses, with their category, gain, ducking and seats,
/// and for each cue its layers, gain, pitch, loop, priority, voices, placement
/// and space. A cue that cannot be read is reported by name, and so is an Ogg
/// file that no cue names or uses, and a file in another audio format.
/// </summary>
internal static class CueCatalog
{
    /// <summary>
    /// The settings file name, used in error messages.
    /// </summary>
    internal const string SettingsFile = "cues.forge";
    /// <summary>
    /// Build rejects settings text longer than this before it parses anything.
    /// </summary>
    internal const int MaxSettingsBytes = 1024 * 1024;

    /// <summary>The cue name of a file: its relative path with '/' and without its extension.</summary>
    internal static string CueName(string relativeFile)
    {
        // Example: "sfx/Door.OGG" has the extension ".OGG" of length 4, so the slice keeps
        // "sfx/Door". A path with no extension has length 0, and ^0 keeps the whole string.
        string path = PosixPath.ToPosix(relativeFile);
        return path[..^Path.GetExtension(path).Length];
    }

    /// <summary>
    /// The comparison ignores case, so "a.OGG" counts as Ogg.
    /// </summary>
    internal static bool IsOgg(string file) =>
        string.Equals(Path.GetExtension(file), ".ogg", StringComparison.OrdinalIgnoreCase);

    /// <param name="files">every file path inside the folder, relative with '/'.</param>
    internal static Catalog Build(IEnumerable<string> files, string? settings)
    {
        Catalog catalog = new();
        // Keys ignore case while values keep the listing's spelling, so ParseLayer can find a clip
        // written in any case and store the spelling on disk. Paths that differ only in case share
        // one entry.
        var oggs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // relative path -> relative path
        var others = new List<string>();
        foreach (string file in files)
        {
            string f = PosixPath.ToPosix(file);
            // Files that are neither Ogg nor one of the OtherAudio extensions are ignored. The
            // extension is lowered first, so ".WAV" matches.
            if (IsOgg(f)) oggs[f] = f;
            else if (Array.IndexOf(OtherAudio, Path.GetExtension(f).ToLowerInvariant()) >= 0) others.Add(f);
        }

        // Cues wait here until every section has been read, so buses are complete even when "cues"
        // comes before "buses" in the JSON.
        var cues = new List<(string, JsonElement)>();
        // Declared outside the try so the finally block can dispose it on every path.
        JsonDocument? doc = null;
        try
        {
            // A missing file is a catalog-wide error: the exception lands in the outer catch and
            // sets Catalog.Error.
            if (settings is null)
                throw new FormatException(
                    $"the folder has no {SettingsFile}: every cue plays on a bus and every bus names its " +
                    $"category ({AudioCategories.Known}), so the cues must be listed there.");
            if (settings.Length > MaxSettingsBytes)
                throw new FormatException($"{SettingsFile} exceeds 1 MiB.");
            // Comments are skipped, trailing commas are allowed, and nesting deeper than 12 levels
            // makes Parse throw a JsonException, which the outer catch reports.
            doc = JsonDocument.Parse(settings, new JsonDocumentOptions
            {
                MaxDepth = 12,
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true,
            });
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                throw new FormatException("cues.forge must be an object with \"buses\" and \"cues\".");

            foreach (JsonProperty section in doc.RootElement.EnumerateObject())
            {
                // Only the sections "buses" and "cues" are accepted, and each must be an object.
                if (section.Name is not ("buses" or "cues"))
                    throw new FormatException($"cues.forge has unknown section '{section.Name}' (known: buses, cues).");
                if (section.Value.ValueKind != JsonValueKind.Object)
                    throw new FormatException($"cues.forge section '{section.Name}' must be an object.");
                // Names within one section ignore case, so "Door" and "door" count as the same
                // name twice.
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (JsonProperty item in section.Value.EnumerateObject())
                {
                    if (string.IsNullOrWhiteSpace(item.Name))
                        throw new FormatException($"cues.forge has an empty {section.Name} name.");
                    if (!names.Add(item.Name))
                        throw new FormatException($"cues.forge names '{item.Name}' twice in {section.Name}.");
                    // ParseBus errors are not caught per item, so one bad bus fails the whole
                    // catalog.
                    if (section.Name == "buses") catalog.Buses[item.Name] = ParseBus(item.Name, item.Value);
                    else cues.Add((item.Name, item.Value));
                }
            }

            // Cues after buses, so every cue knows its bus's category.
            var inLayers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Each cue is parsed on its own, so one bad cue does not stop the rest.
            foreach ((string name, JsonElement value) in cues)
            {
                try
                {
                    CueDefinition cue = ParseCue(name, value, oggs, catalog.Buses);
                    // A clip whose own cue name differs from this cue counts as used by a layer.
                    // The shorthand clip is left out, because the cue itself already covers that
                    // file name.
                    foreach (string clip in cue.Clips)
                        if (!string.Equals(CueName(clip), name, StringComparison.OrdinalIgnoreCase))
                            inLayers.Add(clip);
                    catalog.Cues[name] = cue;
                    // A cue that parses leaves no failure under its name.
                    catalog.Failures.Remove(name);
                }
                catch (Exception ex) when (ex is FormatException or InvalidOperationException or KeyNotFoundException)
                {
                    // The caught types cover the parsers' own FormatException and the
                    // InvalidOperationException that GetSingle throws on a non-number, such as
                    // "pitch": ["x", 2]. Any other exception leaves Build.
                    catalog.Failures[name] = new AudioFailure(AudioError.InvalidSettings, $"cues.forge cue '{name}': {ex.Message}");
                }
            }

            // An Ogg file with no cue of its own name and in no other cue's layer is reported,
            // unless that name already failed.
            foreach (string file in oggs.Keys)
            {
                string name = CueName(file);
                if (!inLayers.Contains(file) && !catalog.Cues.ContainsKey(name) && !catalog.Failures.ContainsKey(name))
                    catalog.Failures[name] = new AudioFailure(AudioError.InvalidSettings,
                        $"{file} is not a cue in {SettingsFile} and no cue's layer uses it; name it there with " +
                        $"its bus (\"{name}\": {{\"bus\": \"...\"}}).");
            }
            // Example: "music/theme.wav" with no cue "music/theme" gets UnsupportedCodec. If a cue
            // or failure already has that name, the file is passed over.
            foreach (string other in others)
            {
                string name = CueName(other);
                if (!catalog.Cues.ContainsKey(name) && !catalog.Failures.ContainsKey(name))
                    catalog.Failures[name] = new AudioFailure(AudioError.UnsupportedCodec,
                        $"{other} is not Ogg Vorbis. Convert the folder: python convert_audio.py convert " +
                        "<source folder> <audio folder>");
            }
        }
        catch (Exception ex) when (ex is JsonException or FormatException)
        {
            // Emptying Cues keeps any cue from a half-read file out of use. Buses and Failures
            // keep whatever was added before the error.
            catalog.Cues.Clear();
            catalog.Error = new AudioFailure(AudioError.InvalidSettings, $"{SettingsFile}: {ex.Message}");
        }
        finally { doc?.Dispose(); }
        return catalog;
    }

    // -- cues.forge ---------------------------------------------------------

    private static void CheckFields(JsonElement value, string[] known, string what)
    {
        // Only field names are checked here, with exact case, so "Gain" is unknown when the list
        // holds "gain". The callers check the values.
        if (value.ValueKind != JsonValueKind.Object) throw new FormatException($"{what} must be an object.");
        // A field named twice is rejected rather than letting one value win.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (JsonProperty field in value.EnumerateObject())
        {
            if (Array.IndexOf(known, field.Name) < 0)
                throw new FormatException($"unknown {what} setting '{field.Name}' (known: {string.Join(", ", known)}).");
            if (!seen.Add(field.Name))
                throw new FormatException($"{what} setting '{field.Name}' appears twice.");
        }
    }

    /// <summary>
    /// Every message is prefixed with the bus name. Category is required, gain defaults to 1, and
    /// seats default to 0.
    /// </summary>
    private static BusDefinition ParseBus(string name, JsonElement value)
    {
        try
        {
            CheckFields(value, BusFields, "bus");
            BusDefinition bus = new()
            {
                Name = name,
                Category = CategoryOf(value, CueSchema.Bus.Category.Key, "category"),
                Gain = GainOf(value, CueSchema.Bus.Gain, CueSchema.Bus.GainDb, 1f),
                Seats = Integer(value, CueSchema.Bus.Seats, 0),
            };
            // Ducking is optional. If present, it must have a categories list and may have a db.
            if (value.TryGetProperty(CueSchema.Bus.Duck.Key, out JsonElement duck))
            {
                CheckFields(duck, new[] { "categories", "db" }, "duck");
                Field list = CueSchema.Bus.DuckCategories;
                // The count limits apply to the raw list, before duplicates are dropped.
                if (!duck.TryGetProperty("categories", out JsonElement categories) || categories.ValueKind != JsonValueKind.Array ||
                    categories.GetArrayLength() < list.MinI || categories.GetArrayLength() > list.MaxI)
                    throw new FormatException($"duck.categories must list {list.MinI} to {list.MaxI} categories ({AudioCategories.Known}).");
                // Distinct removes repeats, so ["music", "music"] passes the count check and
                // leaves one category.
                bus.Duck = categories.EnumerateArray()
                    .Select(t => CategoryOf(t, "duck.categories"))
                    .Distinct()
                    .ToArray();
                // Each category's bit is ORed in, so the mask holds every ducked category at once.
                foreach (AudioCategory category in bus.Duck) bus.DuckMask |= AudioCategories.Bit(category);
                // The fallback is the value the new BusDefinition already holds.
                bus.DuckDb = Number(duck, CueSchema.Bus.DuckDb, bus.DuckDb);
            }
            return bus;
        }
        catch (FormatException ex) { throw new FormatException($"bus '{name}': {ex.Message}"); }
    }

    // -- one cue ------------------------------------------------------------

    private static readonly string[] OtherAudio = { ".wav", ".mp3", ".flac", ".m4a", ".aac", ".opus", ".wma", ".aif", ".aiff" };

    /// <summary>
    /// The known-field lists are built once from CueSchema and shared by every CheckFields call.
    /// </summary>
    private static readonly string[] CueFields = CueSchema.Names(CueSchema.Cue.All);
    private static readonly string[] LayerFields = CueSchema.Names(CueSchema.Layer.All);
    private static readonly string[] SpaceFields = CueSchema.Names(CueSchema.Space.All);
    private static readonly string[] BusFields = CueSchema.Names(CueSchema.Bus.All);

    private static CueDefinition ParseCue(string name, JsonElement value, Dictionary<string, string> oggs,
        Dictionary<string, BusDefinition> buses)
    {
        // Unknown fields are rejected before any value is read.
        CheckFields(value, CueFields, "cue");

        CueDefinition cue = new() { Name = name };
        // An explicit layers list must be an array within the schema's count limits, and each
        // layer is parsed against the Ogg listing.
        if (value.TryGetProperty("layers", out JsonElement layers))
        {
            Field list = CueSchema.Cue.Layers;
            if (layers.ValueKind != JsonValueKind.Array || layers.GetArrayLength() < list.MinI || layers.GetArrayLength() > list.MaxI)
                throw new FormatException($"layers must list {list.MinI} to {list.MaxI} layers.");
            cue.Layers = layers.EnumerateArray().Select(layer => ParseLayer(layer, oggs)).ToArray();
        }
        else
        {
            // The one-file shorthand: the file and the cue are the same thing.
            string file = oggs.Keys.FirstOrDefault(file => string.Equals(CueName(file), name, StringComparison.OrdinalIgnoreCase))
                ?? throw new FormatException($"there is no file {name}.ogg and no layers list.");
            // The one layer holds only that clip and keeps every other layer default.
            cue.Layers = new[] { new LayerDefinition { Clips = new[] { file } } };
        }

        (cue.GainMin, cue.Gain) = GainRange(value);
        if (value.TryGetProperty("pitch", out JsonElement pitch))
            (cue.PitchMin, cue.PitchMax) = PitchRange(pitch);

        // Each absent field keeps the value the new CueDefinition starts with.
        cue.Loop = Flag(value, CueSchema.Cue.Loop.Key, cue.Loop);
        cue.Priority = Integer(value, CueSchema.Cue.Priority, cue.Priority);
        cue.MaxVoices = Integer(value, CueSchema.Cue.MaxVoices, cue.MaxVoices);
        // This must follow MaxVoices: the per-emitter limit is capped at the voice count and
        // defaults to it. Example: maxVoices 4 allows the schema minimum up to 4, and defaults to
        // 4.
        cue.MaxPerEmitter = Integer(value, CueSchema.Cue.MaxPerEmitter, cue.MaxVoices, cue.MaxVoices);
        cue.MinInterval = Number(value, CueSchema.Cue.MinInterval, cue.MinInterval);
        cue.Environment = Flag(value, CueSchema.Cue.Environment.Key, cue.Environment);
        // 0 when absent, which the loop check below treats as unset.
        cue.MaxSeconds = Number(value, CueSchema.Cue.MaxSeconds, 0);

        // Every cue needs a bus, because only the bus gives it a category.
        if (!value.TryGetProperty(CueSchema.Cue.BusName.Key, out JsonElement busName))
            throw new FormatException($"a cue needs a bus (the bus names its category: {AudioCategories.Known}).");
        // A non-string bus becomes "", which fails the lookup below with a clear message.
        string busOf = busName.ValueKind == JsonValueKind.String ? busName.GetString()!.Trim() : "";
        if (!buses.ContainsKey(busOf)) throw new FormatException($"bus '{busOf}' is not defined in \"buses\".");
        // The cue stores the name as spelled on the bus definition.
        cue.Bus = buses[busOf].Name;

        if (value.TryGetProperty("place", out JsonElement place))
        {
            // A single string sets both self and other placement. An object may set either one
            // alone.
            if (place.ValueKind == JsonValueKind.String)
                cue.SelfPlace = cue.OtherPlace = PlaceOf(place);
            else
            {
                CheckFields(place, new[] { "self", "other" }, "place");
                if (place.TryGetProperty("self", out JsonElement own)) cue.SelfPlace = PlaceOf(own);
                if (place.TryGetProperty("other", out JsonElement remote)) cue.OtherPlace = PlaceOf(remote);
            }
        }
        if (value.TryGetProperty("space", out JsonElement space)) cue.Space = ParseSpace(space);

        // Defaults mark an unshaped layer: RangeEnd below 0 means no range was given, and an
        // infinite DistanceMax means no distance limit. Any change from these defaults rejects the
        // loop.
        if (cue.Loop)
        {
            // A loop is one seamless file with a sample-exact loop point, so it has
            // one layer that is not shaped, and no time limit.
            if (cue.Layers.Length != 1 || cue.Layers[0].OffsetMs != 0 || cue.Layers[0].RangeStart != 0 ||
                cue.Layers[0].RangeEnd >= 0 || cue.Layers[0].FadeInMs != 0 || cue.Layers[0].FadeOutMs != 0 ||
                cue.Layers[0].PitchMin != 1 || cue.Layers[0].PitchMax != 1 ||
                cue.Layers[0].DistanceMin != 0 || !float.IsPositiveInfinity(cue.Layers[0].DistanceMax) ||
                cue.Layers[0].LowpassHz != 0)
                throw new FormatException("a loop has exactly one layer with only clips and gain; its sample-exact loop point cannot be shaped.");
            // A loop may not set maxSeconds.
            if (cue.MaxSeconds != 0) throw new FormatException("a loop has no maxSeconds.");
        }
        return cue;
    }

    private static LayerDefinition ParseLayer(JsonElement value, Dictionary<string, string> oggs)
    {
        // Clips are required, must be an array within the schema's count limits, and are checked
        // one by one.
        CheckFields(value, LayerFields, "layer");
        LayerDefinition layer = new();
        Field clips = CueSchema.Layer.Clips;
        if (!value.TryGetProperty(clips.Key, out JsonElement list) || list.ValueKind != JsonValueKind.Array ||
            list.GetArrayLength() < clips.MinI || list.GetArrayLength() > clips.MaxI)
            throw new FormatException($"a layer's clips must list {clips.MinI} to {clips.MaxI} .ogg files.");
        var files = new List<string>();
        foreach (JsonElement item in list.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.String || item.GetString() is not { } raw)
                throw new FormatException("clips entries must be file names.");
            // Paths are made '/'-separated before checking, so the lookup matches the listing's
            // form.
            string file = PosixPath.ToPosix(raw);
            if (!IsOgg(file) || !PosixPath.IsRelativeFile(file))
                throw new FormatException($"clip '{file}' must be a .ogg file inside the audio folder.");
            // The stored name is the spelling from the listing, not from cues.forge.
            if (!oggs.TryGetValue(file, out string? exact))
                throw new FormatException($"clip file '{file}' was not found.");
            // Duplicates are found ignoring case, so "a.ogg" and "A.OGG" are the same clip.
            if (files.Contains(exact, StringComparer.OrdinalIgnoreCase))
                throw new FormatException($"clip '{file}' is listed twice.");
            files.Add(exact);
        }
        layer.Clips = files.ToArray();
        layer.OffsetMs = Number(value, CueSchema.Layer.OffsetMs, 0f);
        layer.Gain = GainOf(value, CueSchema.Layer.Gain, CueSchema.Layer.GainDb, 1f);
        // A range must be exactly two numbers: a start and an end in seconds.
        if (value.TryGetProperty(CueSchema.Layer.Range.Key, out JsonElement range))
        {
            Field whole = CueSchema.Layer.Range;
            if (range.ValueKind != JsonValueKind.Array || range.GetArrayLength() != 2 ||
                range[0].ValueKind != JsonValueKind.Number || range[1].ValueKind != JsonValueKind.Number)
                throw new FormatException("range must be [startSeconds, endSeconds].");
            // End strictly after the start.
            layer.RangeStart = Range(range[0].GetSingle(), whole.MinF, whole.MaxF, "range start");
            // The end's lower limit sits just above the start. Example: [1.5, 1.5] fails, because
            // the end must be at least 1.501.
            layer.RangeEnd = Range(range[1].GetSingle(), layer.RangeStart + 0.001f, whole.MaxF, "range end");
        }
        layer.FadeInMs = Number(value, CueSchema.Layer.FadeInMs, 0f);
        layer.FadeOutMs = Number(value, CueSchema.Layer.FadeOutMs, 0f);
        if (value.TryGetProperty(CueSchema.Layer.Pitch.Key, out JsonElement pitch))
            (layer.PitchMin, layer.PitchMax) = PitchRange(pitch);
        if (value.TryGetProperty(CueSchema.Layer.Distance.Key, out JsonElement distance))
        {
            CheckFields(distance, new[] { "min", "max" }, "distance");
            layer.DistanceMin = Number(distance, CueSchema.Layer.DistanceMin, 0f);
            // max must exceed min by at least 0.01 and is infinite when absent. Example: min 5
            // needs max of at least 5.01.
            layer.DistanceMax = Number(distance, "max", layer.DistanceMin + 0.01f, CueSchema.Layer.DistanceMax.MaxF, float.PositiveInfinity);
        }
        // 0 when absent, the value the loop check treats as no filter.
        layer.LowpassHz = Number(value, CueSchema.Layer.LowpassHz, 0f);
        return layer;
    }

    private static SpaceDefinition ParseSpace(JsonElement value)
    {
        CheckFields(value, SpaceFields, "space");
        // Absent fields default to near 2, far 30, blend 1, spread and doppler 0, and cull on.
        SpaceDefinition space = new()
        {
            Near = Number(value, CueSchema.Space.Near, 2f),
            Far = Number(value, CueSchema.Space.Far, 30f),
            Blend = Number(value, CueSchema.Space.Blend, 1f),
            Spread = Number(value, CueSchema.Space.Spread, 0f),
            Doppler = Number(value, CueSchema.Space.Doppler, 0f),
            Cull = Flag(value, CueSchema.Space.Cull.Key, true),
        };
        // Defaults take part in this check, so near 40 alone fails against the default far of 30.
        if (space.Far <= space.Near) throw new FormatException("far must be greater than near.");
        if (value.TryGetProperty(CueSchema.Space.Curve.Key, out JsonElement curve))
        {
            if (curve.ValueKind == JsonValueKind.String)
            {
                // A named shape changes only the Shape of the existing curve. The names must match
                // in case.
                space.Curve.Shape = curve.GetString() switch
                {
                    "linear" => DistanceCurve.Kind.Linear,
                    "log" => DistanceCurve.Kind.Log,
                    _ => throw new FormatException("curve must be \"linear\", \"log\" or a list of [metres, gain] points."),
                };
            }
            else if (curve.ValueKind == JsonValueKind.Array && curve.GetArrayLength() is >= 2 and <= 32)
            {
                // Distances and gains build up side by side, so index i of each is one point.
                var distances = new List<float>();
                var gains = new List<float>();
                foreach (JsonElement point in curve.EnumerateArray())
                {
                    if (point.ValueKind != JsonValueKind.Array || point.GetArrayLength() != 2 ||
                        point[0].ValueKind != JsonValueKind.Number || point[1].ValueKind != JsonValueKind.Number)
                        throw new FormatException("curve points must be [metres, gain] pairs.");
                    // Metres must be from 0 to 10000 and strictly rising. [[5, 1], [5, 0.5]] fails
                    // on the second point.
                    float metres = Range(point[0].GetSingle(), 0f, 10000f, "curve metres");
                    if (distances.Count > 0 && metres <= distances[^1])
                        throw new FormatException("curve metres must increase.");
                    distances.Add(metres);
                    // A point's gain must be from 0 to 4.
                    gains.Add(Range(point[1].GetSingle(), 0f, 4f, "curve gain"));
                }
                // A point list replaces the whole curve object.
                space.Curve = new DistanceCurve { Shape = DistanceCurve.Kind.Points, Distances = distances.ToArray(), Gains = gains.ToArray() };
            }
            else throw new FormatException("curve must be \"linear\", \"log\" or 2 to 32 [metres, gain] points.");
        }
        return space;
    }

    /// <summary>
    /// A single number or [min, max] range for pitch, in pitch ratios.
    /// </summary>
    private static (float Min, float Max) PitchRange(JsonElement pitch)
    {
        // Layers use these cue-level limits too, since ParseLayer calls this same method.
        float floor = CueSchema.Cue.Pitch.MinF;
        float ceiling = CueSchema.Cue.Pitch.MaxF;
        if (pitch.ValueKind == JsonValueKind.Number)
        {
            // A single number becomes a fixed pitch, with min and max equal.
            float one = Range(pitch.GetSingle(), floor, ceiling, "pitch");
            return (one, one);
        }
        if (pitch.ValueKind == JsonValueKind.Array && pitch.GetArrayLength() == 2)
        {
            float low = Range(pitch[0].GetSingle(), floor, ceiling, "pitch");
            // The high end's floor is the low end, so [1.2, 0.9] fails on its second value.
            return (low, Range(pitch[1].GetSingle(), low, ceiling, "pitch"));
        }
        throw new FormatException("pitch must be a number or [min, max].");
    }

    // -- values -------------------------------------------------------------

    private static AudioCategory CategoryOf(JsonElement owner, string key, string what)
    {
        // A missing key and a bad value give different messages.
        if (!owner.TryGetProperty(key, out JsonElement value))
            throw new FormatException($"needs a {what} ({AudioCategories.Known}).");
        return CategoryOf(value, what);
    }

    private static AudioCategory CategoryOf(JsonElement value, string what) =>
        value.ValueKind == JsonValueKind.String && AudioCategories.TryParse(value.GetString()!, out AudioCategory category)
            ? category
            : throw new FormatException($"{what} must be one of {AudioCategories.Known}.");

    /// <summary>
    /// The names must match exactly in lower case, so "World" is rejected.
    /// </summary>
    private static Place PlaceOf(JsonElement e) =>
        e.ValueKind == JsonValueKind.String
            ? e.GetString() switch
            {
                "auto" => Place.Auto,
                "2d" => Place.TwoD,
                "world" => Place.World,
                "follow" => Place.Follow,
                _ => throw new FormatException("place must be \"2d\", \"world\", \"follow\" or \"auto\"."),
            }
            : throw new FormatException("place must be \"2d\", \"world\", \"follow\" or \"auto\".");

    /// <summary>A volume given as a linear factor or in decibels, but not both.</summary>
    private static float GainOf(JsonElement e, Field linear, Field decibels, float fallback)
    {
        // Only presence is tested here. A value of the wrong kind fails later in Number.
        bool gain = e.TryGetProperty(linear.Key, out _), db = e.TryGetProperty(decibels.Key, out _);
        if (gain && db) throw new FormatException($"{linear.Key} and {decibels.Key} cannot both be set.");
        // Decibels become a linear factor through 10^(dB/20). Example: -6 dB gives about 0.501.
        // With dB set, the linear fallback is never used.
        return db ? MathF.Pow(10f, Number(e, decibels, 0f) / 20f) : Number(e, linear, fallback);
    }

    /// <summary>gain, or gainDb naming the same range in decibels: same rules, one name for the mode.</summary>
    private static (float Min, float Max) GainRange(JsonElement e)
    {
        // Unlike GainOf, this takes a single number or a [min, max] pair.
        bool linear = e.TryGetProperty("gain", out JsonElement gain), db = e.TryGetProperty("gainDb", out JsonElement gainDb);
        if (linear && db) throw new FormatException("gain and gainDb cannot both be set.");
        if (!linear && !db) return (1f, 1f);
        // The limits are checked in the unit the user wrote, and conversion happens after, so
        // gainDb is limited in decibels.
        Field limits = db ? CueSchema.Cue.GainDb : CueSchema.Cue.Gain;
        JsonElement spec = db ? gainDb : gain;
        // Example: gainDb [-12, -6] gives about (0.251, 0.501). Because the conversion is
        // increasing, min stays at or below max.
        float From(float v) => db ? MathF.Pow(10f, v / 20f) : v;
        if (spec.ValueKind == JsonValueKind.Number)
        {
            float one = From(Range(spec.GetSingle(), limits.MinF, limits.MaxF, limits.Key));
            return (one, one);
        }
        if (spec.ValueKind == JsonValueKind.Array && spec.GetArrayLength() == 2 &&
            spec[0].ValueKind == JsonValueKind.Number && spec[1].ValueKind == JsonValueKind.Number)
        {
            // The high end is checked against the low end before conversion.
            float low = Range(spec[0].GetSingle(), limits.MinF, limits.MaxF, limits.Key);
            return (From(low), From(Range(spec[1].GetSingle(), low, limits.MaxF, limits.Key)));
        }
        throw new FormatException($"{limits.Key} must be a number or [min, max].");
    }

    private static bool Flag(JsonElement e, string key, bool fallback)
    {
        if (!e.TryGetProperty(key, out JsonElement value)) return fallback;
        // Only JSON true and false are accepted. The string "true" is rejected.
        return value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => throw new FormatException($"{key} must be true or false."),
        };
    }

    /// <summary>
    /// This overload takes its limits from the Field.
    /// </summary>
    private static int Integer(JsonElement e, Field field, int fallback) =>
        Integer(e, field.Key, field.MinI, field.MaxI, fallback);

    /// <summary>
    /// The max given here overrides the Field's own maximum. Cues use it to cap MaxPerEmitter at
    /// MaxVoices.
    /// </summary>
    private static int Integer(JsonElement e, Field field, int max, int fallback) =>
        Integer(e, field.Key, field.MinI, max, fallback);

    private static float Number(JsonElement e, Field field, float fallback) =>
        Number(e, field.Key, field.MinF, field.MaxF, fallback);

    private static int Integer(JsonElement e, string key, int min, int max, int fallback)
    {
        if (!e.TryGetProperty(key, out JsonElement value)) return fallback;
        // TryGetInt32 fails for fractions like 2.5 and for values outside the int range, and both
        // get the whole-number message.
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out int n) || n < min || n > max)
            throw new FormatException($"{key} must be a whole number from {min} to {max}.");
        return n;
    }

    private static float Number(JsonElement e, string key, float min, float max, float fallback)
    {
        if (!e.TryGetProperty(key, out JsonElement value)) return fallback;
        if (value.ValueKind != JsonValueKind.Number) throw new FormatException($"{key} must be a number.");
        // An absent field returns the fallback without any check, so a fallback outside the limits
        // is returned as given.
        return Range(value.GetSingle(), min, max, key);
    }

    private static float Range(float n, float min, float max, string key)
    {
        // The finite check comes first because NaN would slip past both comparisons: NaN < min and
        // NaN > max are both false.
        if (!float.IsFinite(n) || n < min || n > max) throw new FormatException($"{key} must be from {min} to {max}.");
        return n;
    }
}
