/*
 * Declares, as static Field values, every key cues.forge accepts at each level: cue, layer, space
 * and bus. Each key has a FieldKind and, for numeric and list kinds, two limit arguments. Each
 * level's All array is what Names turns into a plain key list. The same key text recurs across
 * levels with different kinds and limits, so a key only has meaning together with the level it
 * stands in.
 */
namespace ForgeAudio;

/// <summary>The settings cues.forge knows, by where they stand: a cue, a cue's layer, a cue's
/// space, and a bus; with each one's limits.</summary>
internal static class CueSchema
{
    internal static class Cue
    {
        internal static readonly Field Layers = new("layers", FieldKind.List, 1, 8);
        /// <summary>
        /// The cue's gain and pitch are Range fields, while a layer's gain and gainDb are Number
        /// fields with the same limits, so one key's kind depends on its level.
        /// </summary>
        internal static readonly Field Gain = new("gain", FieldKind.Range, 0, 4);
        internal static readonly Field GainDb = new("gainDb", FieldKind.Range, -60, 12);
        internal static readonly Field Pitch = new("pitch", FieldKind.Range, 0.25f, 4);
        internal static readonly Field Loop = new("loop", FieldKind.Flag);
        internal static readonly Field Priority = new("priority", FieldKind.Integer, 0, 100);
        internal static readonly Field MaxVoices = new("maxVoices", FieldKind.Integer, 1, 64);
        internal static readonly Field MaxPerEmitter = new("maxPerEmitter", FieldKind.Integer, 1, 64);
        internal static readonly Field MinInterval = new("minInterval", FieldKind.Number, 0, 60);
        internal static readonly Field Environment = new("environment", FieldKind.Flag);
        internal static readonly Field MaxSeconds = new("maxSeconds", FieldKind.Number, 0.01f, 3600);
        internal static readonly Field BusName = new("bus", FieldKind.Name);
        internal static readonly Field Place = new("place", FieldKind.Choice);
        /// <summary>
        /// Space is only the group key here; the keys allowed inside it are declared in the Space
        /// class below.
        /// </summary>
        internal static readonly Field Space = new("space", FieldKind.Group);

        /// <summary>
        /// Lists each cue-level key once; Space appears as its group key, and the space's own keys
        /// come from Space.All instead.
        /// </summary>
        internal static readonly Field[] All =
            { Layers, Gain, GainDb, Pitch, Loop, Priority, MaxVoices, MaxPerEmitter, MinInterval, Environment, MaxSeconds, BusName, Place, Space };
    }

    internal static class Layer
    {
        internal static readonly Field Clips = new("clips", FieldKind.List, 1, 32);
        internal static readonly Field OffsetMs = new("offsetMs", FieldKind.Number, 0, 60000);
        internal static readonly Field Gain = new("gain", FieldKind.Number, 0, 4);
        internal static readonly Field GainDb = new("gainDb", FieldKind.Number, -60, 12);
        /// <summary>
        /// A layer's range spans 0 to 3600, the same upper limit as a cue's maxSeconds.
        /// </summary>
        internal static readonly Field Range = new("range", FieldKind.Range, 0, 3600);
        internal static readonly Field FadeInMs = new("fadeInMs", FieldKind.Number, 0, 60000);
        internal static readonly Field FadeOutMs = new("fadeOutMs", FieldKind.Number, 0, 60000);
        internal static readonly Field Pitch = new("pitch", FieldKind.Range, 0.25f, 4);
        internal static readonly Field Distance = new("distance", FieldKind.Group);
        /// <summary>Inside "distance".</summary>
        internal static readonly Field DistanceMin = new("min", FieldKind.Number, 0, 10000);
        /// <summary>Inside "distance".</summary>
        internal static readonly Field DistanceMax = new("max", FieldKind.Number, 0.01f, 10000);
        internal static readonly Field LowpassHz = new("lowpassHz", FieldKind.Number, 0, 22000);

        /// <summary>
        /// DistanceMin and DistanceMax are left out, so Names(Layer.All) yields ten keys including
        /// "distance" but neither "min" nor "max".
        /// </summary>
        internal static readonly Field[] All = { Clips, OffsetMs, Gain, GainDb, Range, FadeInMs, FadeOutMs, Pitch, Distance, LowpassHz };
    }

    internal static class Space
    {
        internal static readonly Field Near = new("near", FieldKind.Number, 0, 1000);
        /// <summary>
        /// Far's lower limit is 0.01 while Near's is 0, the same split as between a layer's
        /// distance min and max.
        /// </summary>
        internal static readonly Field Far = new("far", FieldKind.Number, 0.01f, 10000);
        internal static readonly Field Blend = new("blend", FieldKind.Number, 0, 1);
        internal static readonly Field Spread = new("spread", FieldKind.Number, 0, 360);
        internal static readonly Field Doppler = new("doppler", FieldKind.Number, 0, 5);
        internal static readonly Field Cull = new("cull", FieldKind.Flag);
        internal static readonly Field Curve = new("curve", FieldKind.Choice);

        internal static readonly Field[] All = { Near, Far, Blend, Spread, Doppler, Cull, Curve };
    }

    internal static class Bus
    {
        internal static readonly Field Category = new("category", FieldKind.Choice);
        internal static readonly Field Gain = new("gain", FieldKind.Number, 0, 4);
        internal static readonly Field GainDb = new("gainDb", FieldKind.Number, -60, 12);
        /// <summary>0 is no limit.</summary>
        internal static readonly Field Seats = new("seats", FieldKind.Integer, 0, 64);
        /// <summary>
        /// The db limit inside duck tops out at 0, while the bus gainDb limit reaches 12.
        /// </summary>
        internal static readonly Field Duck = new("duck", FieldKind.Group);
        /// <summary>Inside "duck".</summary>
        internal static readonly Field DuckCategories = new("categories", FieldKind.List, 1, 9);
        /// <summary>Inside "duck".</summary>
        internal static readonly Field DuckDb = new("db", FieldKind.Number, -60, 0);

        /// <summary>
        /// Like Layer.All, this holds the duck group key but not its inner categories and db
        /// fields.
        /// </summary>
        internal static readonly Field[] All = { Category, Gain, GainDb, Seats, Duck };
    }

    /// <summary>The keys of a group's fields, as CheckFields knows them.</summary>
    internal static string[] Names(Field[] fields) => fields.Select(field => field.Key).ToArray();
}
