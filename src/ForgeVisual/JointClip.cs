/*
 * Stores a clip as each sample's joint turns relative to the parent joint, plus the hip's place,
 * in the clip's own space. FromTurns builds that from turns in the rig's terms, and Read builds it
 * from a strictly checked glTF binary; the two overloads that take a name also register the clip
 * in a static table that Find searches. Evaluate blends two neighbouring samples, chains each
 * joint's turn onto its parent's and converts the result back to the rig's terms. SeatOnFloor
 * changes the stored hip heights in place, so every later Evaluate sees the seated clip.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Text.Json;

namespace ForgeVisual;

/// <summary>
/// A recorded pose sequence: each joint's turn from its parent's bone and the hips' place, on
/// every one of a run of evenly spaced samples.
/// </summary>
public sealed class JointClip
{
    /// <summary>
    /// Stays empty until Store sets it.
    /// </summary>
    public string Name { get; internal set; } = "";

    /// <summary>
    /// Indexed as sample times Joints plus joint; a root joint's entry is its world turn, because
    /// it has no parent.
    /// </summary>
    private readonly Quaternion[] _local;   // Frames × Joints: from the parent's bone
    /// <summary>
    /// Held in clip space, with X negated and HipHeight added to Y; SeatOnFloor edits these heights
    /// in place.
    /// </summary>
    private readonly Vector3[] _hip;        // Frames: each sample's hip place
    /// <summary>
    /// SeatOnFloor raises a frame only if its lowest joint sinks more than this below the floor.
    /// </summary>
    private const float SinkTolerance = 0.01f;   // 1 cm
    /// <summary>
    /// SeatOnFloor lowers the whole clip only if its lowest point stands more than this above the
    /// floor.
    /// </summary>
    private const float SeatTolerance = 0.1f;    // a decimetre
    /// <summary>
    /// How far each component of a node's rest translation or rotation in a file may differ from
    /// the rig's.
    /// </summary>
    private const float RestTolerance = 1e-5f;
    /// <summary>
    /// Scratch world turns for Evaluate; each call overwrites them, so they hold only the latest
    /// call's pose.
    /// </summary>
    private readonly Quaternion[] _world = new Quaternion[ClipRig.Count];

    private JointClip(float rate, int joints, Quaternion[] local, Vector3[] hip)
    {
        Rate = rate;
        Joints = joints;
        _local = local;
        _hip = hip;
        Frames = hip.Length;
        // With 31 samples at a Rate of 1/30 s, Duration is 30 × 1/30 = 1 s.
        Duration = (Frames - 1) * rate;
    }

    /// <summary>
    /// Ordinal keys; storing a second clip under a name already used replaces the first clip.
    /// </summary>
    private static readonly Dictionary<string, JointClip> Named = new(StringComparer.Ordinal);

    /// <summary>The clip a name gives it, or none.</summary>
    public static JointClip? Find(string name)
        => Named.TryGetValue(name, out var clip) ? clip : null;

    /// <summary>The seconds between two samples.</summary>
    public float Rate { get; }

    /// <summary>How many samples the clip carries.</summary>
    public int Frames { get; }

    /// <summary>How many joints each sample turns.</summary>
    public int Joints { get; }

    /// <summary>The clip's length, in seconds.</summary>
    public float Duration { get; }

    /// <summary>
    /// A clip from sampled poses in the rig's own terms: every sample's joint turns in joint order,
    /// and every sample's hip place.
    /// </summary>
    public static JointClip FromTurns(float rate, int joints, Quaternion[] turns, Vector3[] hips)
    {
        // The negated test also refuses a NaN rate. With 2 samples of 50 joints, turns must hold
        // exactly 100 entries.
        if (!(rate > 0f) || hips.Length < 2 || turns.Length != hips.Length * joints)
            throw new ArgumentException("the sampled poses do not fill the clip");
        var local = new Quaternion[turns.Length];
        var world = new Quaternion[joints];
        var hip = new Vector3[hips.Length];
        for (int s = 0; s < hips.Length; s++)
        {
            for (int j = 0; j < joints; j++)
            {
                // Applying the rig's turn to the joint's rest gives its world turn in clip space;
                // the parent's inverse then leaves the local turn. Evaluate runs this in reverse.
                world[j] = Quaternion.Normalize(ClipRig.Mirror(turns[s * joints + j]) * ClipRig.RestWorld[j]);
                int p = ClipRig.Parent[j];
                local[s * joints + j] = p < 0 ? world[j] : Quaternion.Normalize(Quaternion.Inverse(world[p]) * world[j]);
            }
            // Evaluate undoes both changes: it negates X again and subtracts HipHeight.
            hip[s] = new Vector3(-hips[s].X, hips[s].Y + ClipRig.HipHeight, hips[s].Z);
        }
        return new JointClip(rate, joints, local, hip);
    }

    /// <summary>Sampled poses, given a name: registered and found again.</summary>
    public static JointClip FromTurns(float rate, int joints, Quaternion[] turns, Vector3[] hips, string name)
        => Store(FromTurns(rate, joints, turns, hips), name);

    /// <summary>A file read by name: registered and found again.</summary>
    public static JointClip Read(byte[] file, string name) => Store(Read(file), name);

    private static JointClip Store(JointClip clip, string name)
    {
        // A null or empty name is refused before the clip is named or registered.
        if (string.IsNullOrEmpty(name)) throw new ArgumentException("A clip name is not empty.", nameof(name));
        clip.Name = name;
        Named[name] = clip;
        return clip;
    }

    /// <summary>
    /// Seats the clip on the floor: if even the lowest joint of every frame stands clear above
    /// the floor, the whole clip is lowered by that gap; then each frame whose lowest joint sinks
    /// below the floor is raised onto it. Returns the lowering, or the greatest raise negated.
    /// </summary>
    public float SeatOnFloor()
    {
        // Only the body's joints are walked, so hand joints never set the floor contact.
        var world = new Quaternion[ClipRig.BodyCount];
        var place = new Vector3[ClipRig.BodyCount];
        // The floor in clip space, where the hip's rest height is HipHeight.
        float floor = ClipRig.HipHeight - ClipRig.LegHeight;
        float[] lows = new float[Frames];
        float low = float.MaxValue;
        for (int f = 0; f < Frames; f++)
        {
            lows[f] = float.MaxValue;
            for (int j = 0; j < ClipRig.BodyCount; j++)
            {
                int p = ClipRig.Parent[j];
                Quaternion turn = _local[f * Joints + j];
                world[j] = p < 0 ? turn : Quaternion.Normalize(world[p] * turn);
                // The root stands at the hip; each child stands at its parent's place plus its
                // rest offset, turned by the parent's world turn.
                place[j] = p < 0 ? _hip[f] : place[p] + Vector3.Transform(ClipRig.Offset[j], world[p]);
                lows[f] = Math.Min(lows[f], place[j].Y);
            }
            low = Math.Min(low, lows[f]);
        }

        float lift = 0f;
        // If the lowest point of the clip is 0.25 above the floor, the clip drops by 0.25; if it
        // is 0.05 above, nothing moves.
        if (low - floor > SeatTolerance)
        {
            lift = low - floor;
            // The per-frame lows move as well, so the raise pass below measures the lowered clip.
            for (int f = 0; f < Frames; f++) { _hip[f].Y -= lift; lows[f] -= lift; }
        }
        float sank = 0f;
        for (int f = 0; f < Frames; f++)
        {
            // A frame whose lowest joint is 0.02 below the floor rises by 0.02; one only 0.005
            // below is left where it is.
            float sink = floor - lows[f];
            if (sink <= SinkTolerance) continue;
            _hip[f].Y += sink; sank = Math.Max(sank, sink);
        }
        // After a lowering the lowest frame sits on the floor, so at most one of the two passes
        // moves anything; zero means the clip was already seated.
        return lift != 0f ? lift : -sank;
    }

    /// <summary>
    /// The pose at a time, looped or held at the ends: every joint's turn in the rig's terms, and
    /// the hips' place.
    /// </summary>
    public void Evaluate(float time, bool loop, Quaternion[] turns, out Vector3 hip)
    {
        // The array must hold the full rig even when the clip carries only body joints; entries
        // past Joints are left as they were.
        if (turns.Length < ClipRig.Count)
            throw new ArgumentException("turns holds fewer than 50 joints", nameof(turns));

        if (loop && Duration > 0f)
        {
            time %= Duration;
            // The remainder keeps the sign of time, so with a Duration of 2 a time of −0.5 becomes
            // −0.5 and then 1.5.
            if (time < 0f) time += Duration;
        }
        // t counts samples. Capping a at Frames − 2 lets the end time land on the last sample:
        // with 31 frames at 1/30 s, time 1 gives t = 30, a = 29 and f = 1.
        float t = Math.Clamp(time, 0f, Duration) / Rate;
        int a = Math.Min((int)t, Frames - 2);
        float f = t - a;

        for (int j = 0; j < Joints; j++)
        {
            // Blends in local terms, then chains the result onto the parent's world turn from this
            // same pass, which is set first because joints run in order.
            Quaternion turn = Quaternion.Slerp(_local[a * Joints + j], _local[(a + 1) * Joints + j], f);
            int p = ClipRig.Parent[j];
            _world[j] = p < 0 ? turn : Quaternion.Normalize(_world[p] * turn);
            turns[j] = ClipRig.Mirror(Quaternion.Normalize(_world[j] * ClipRig.RestWorldInverse[j]));
        }

        var place = Vector3.Lerp(_hip[a], _hip[a + 1], f);
        hip = new Vector3(-place.X, place.Y - ClipRig.HipHeight, place.Z);
    }

    /// <summary>Reads a glTF 2.0 binary clip: this library's skeleton of twenty nodes (or fifty:
    /// the body plus its two hands) at its own rest, one animation that turns every node and moves
    /// the root node alone; animation data as linear, float32 accessors; two keyframes at least,
    /// evenly spaced, starting at zero. Every quaternion is checked to be a unit turn and
    /// normalized.
    /// Failures throw <see cref="FormatException"/>.</summary>
    /// <param name="file">A glTF 2.0 binary clip.</param>
    public static JointClip Read(byte[] file)
    {
        ArgumentNullException.ThrowIfNull(file);
        // Needs at least the 12-byte header and two 8-byte chunk headers; the version must be 2
        // and the declared length must be the file's length.
        Need(file.Length >= 28 && U32(file, 0) == 0x46546C67u && U32(file, 4) == 2u && (int)U32(file, 8) == file.Length,
             "not a glTF 2.0 binary");
        // Capping at int.MaxValue keeps the cast from going negative; the size check that follows
        // still refuses such a length.
        int jsonLength = (int)Math.Min(U32(file, 12), int.MaxValue);
        // The JSON chunk must be tagged JSON, 4-byte aligned and small enough that the BIN chunk's
        // header still fits.
        Need(U32(file, 16) == 0x4E4F534Au && jsonLength % 4 == 0 && 28L + jsonLength <= file.Length, "JSON chunk");
        int binStart = 28 + jsonLength;
        long binLength = U32(file, 20 + jsonLength);
        // The BIN chunk must end exactly at the end of the file, so the file holds exactly two
        // chunks.
        Need(U32(file, 24 + jsonLength) == 0x004E4942u && binStart + binLength == file.Length, "BIN chunk");
        JsonDocument document;

        // Parses the JSON chunk where it sits in the file; a parse error becomes this format's
        // FormatException.
        try { document = JsonDocument.Parse(file.AsMemory(20, jsonLength), default); }
        catch (JsonException) { throw Fault("JSON chunk"); }

        // The document is disposed once the clip is built; no JsonElement outlives this call.
        using (document)
            return Read(document.RootElement, file, binStart, (int)binLength);
    }

    private static JointClip Read(JsonElement root, byte[] file, int binStart, int binLength)
    {
        // Only refuses any field not named here, so an unexpected extension fails the read.
        Only(root, "root", ["asset", "scene", "scenes", "nodes", "animations", "accessors", "bufferViews", "buffers"]);
        var asset = Only(Field(root, "asset"), "asset", ["version", "generator"]);
        Need(Field(asset, "version").ValueKind == JsonValueKind.String
                && Field(asset, "version").GetString() == "2.0", "asset version");
        var buffers = Items(Field(root, "buffers"), "buffers");
        // Exactly one buffer, whose byteLength must equal the BIN chunk's length.
        Need(buffers.GetArrayLength() == 1
                && Int(Field(Only(buffers[0], "buffer", ["byteLength"]), "byteLength"), "buffer") == binLength,
            "buffer length");
        var views = Items(Field(root, "bufferViews"), "bufferViews");
        // Each view's offset and length inside the BIN chunk; the long sums keep the fit check
        // from overflowing.
        var viewAt = new (int at, int length)[views.GetArrayLength()];
        for (int i = 0; i < viewAt.Length; i++)
        {
            var v = Only(views[i], "bufferView", ["buffer", "byteOffset", "byteLength"]);
            int at = Optional(v, "byteOffset", "bufferView"), length = Int(Field(v, "byteLength"), "bufferView");
            Need(Int(Field(v, "buffer"), "bufferView") == 0
                    && at >= 0 && length >= 0 && (long)at + (long)length <= binLength,
                "bufferView");
            viewAt[i] = (at, length);
        }
        var accessors = Items(Field(root, "accessors"), "accessors");

        // Where an accessor's values start in the file, and how many there are.
        (int at, int count) Values(int at, int size, string where)
        {
            // size is the float count of one element: 1 for SCALAR, 3 for VEC3, otherwise VEC4.
            // The result is a position in the whole file: with binStart 1000, view at 64 and
            // offset 16, values start at 1080.
            Need(at >= 0 && at < accessors.GetArrayLength(), where);
            var a = Only(accessors[at], where, ["bufferView", "byteOffset", "componentType", "count", "type", "min", "max"]);
            int view = Int(Field(a, "bufferView"), where), offset = Optional(a, "byteOffset", where);
            int count = Int(Field(a, "count"), where);
            var type = Field(a, "type");
            Need(view >= 0 && view < viewAt.Length
                    && Int(Field(a, "componentType"), where) == 5126 // FLOAT
                    && count >= 1,
                where);
            Need(type.ValueKind == JsonValueKind.String
                    && type.GetString() == size switch { 3 => "VEC3", 1 => "SCALAR", _ => "VEC4" },
                where);
            // All count × size × 4 bytes must lie inside the view, counted from the accessor's
            // offset.
            Need(offset >= 0 && offset % 4 == 0
                    && offset + (long)count * size * 4L <= viewAt[view].length,
                where);
            return (binStart + viewAt[view].at + offset, count);
        }
        float Float(int at)
        {
            float value = BitConverter.ToSingle(file, at);
            // NaN and infinities are refused wherever a float is read from the binary chunk.
            if (!float.IsFinite(value)) throw Fault("a value is not finite");
            return value;
        }

        // Twenty body nodes, or fifty: the body plus its two hands.
        var nodes = Items(Field(root, "nodes"), "nodes");
        int n = nodes.GetArrayLength();
        // Node j must be the rig's joint j, so the count fixes whether the hands are present.
        if (n != ClipRig.BodyCount && n != ClipRig.Count)
            throw Fault($"the file holds {n} nodes, not the 20 body joints or all 50 joints");

        // Every node is the rig's own: its name, its parent and its rest.
        int[] parents = new int[n];
        // Parents start at −1 and are set from each node's children list.
        Array.Fill(parents, -1);
        for (int j = 0; j < n; j++)
        {
            string where = ClipRig.Names[j];
            var node = Only(nodes[j], where, ["name", "children", "translation", "rotation", "scale"]);
            Need(Field(node, "name").ValueKind == JsonValueKind.String
                    && Field(node, "name").GetString() == where, where);

            // A child must come after its parent, lie within range and be claimed only once, so
            // parents always precede children. Evaluate and SeatOnFloor rely on that order.
            if (node.TryGetProperty("children", out var children))
                foreach (var child in Items(children, where).EnumerateArray())
                {
                    int at = Int(child, where);
                    Need(at > j && at < n && parents[at] < 0, where);
                    parents[at] = j;
                }
            if (node.TryGetProperty("scale", out var scale))
                Need(Near(Numbers(scale, 3, where), Vector3.One, 0f), where);

            // Missing fields default to zero translation and the identity rotation.
            var translation = node.TryGetProperty("translation", out var t) ? Numbers(t, 3, where) : [0f, 0f, 0f];
            var rotation = node.TryGetProperty("rotation", out var r)
                ? Numbers(r, 4, where) : [0f, 0f, 0f, 1f];
            var rest = ClipRig.Pose[j];
            // Rotations are compared component by component, so a negated quaternion for the same
            // rest is refused.
            Need(Near(translation, ClipRig.Offset[j], RestTolerance)
                    && Math.Abs(rotation[0] - rest.X) <= RestTolerance && Math.Abs(rotation[1] - rest.Y) <= RestTolerance
                    && Math.Abs(rotation[2] - rest.Z) <= RestTolerance && Math.Abs(rotation[3] - rest.W) <= RestTolerance,
                where);
        }
        // Each parent must match the rig's, and a node no one claims must be a root in the rig
        // too.
        for (int j = 0; j < n; j++) Need(parents[j] == ClipRig.Parent[j], ClipRig.Names[j]);

        // One scene, its single node the Hips.
        var scenes = Items(Field(root, "scenes"), "scenes");
        // Exactly one scene, chosen as scene 0, whose only root is node 0.
        Need(scenes.GetArrayLength() == 1 && Int(Field(root, "scene"), "scene") == 0, "scenes");
        var sceneNodes = Items(Field(Only(scenes[0], "scene", ["nodes"]), "nodes"), "scene");
        Need(sceneNodes.GetArrayLength() == 1 && Int(sceneNodes[0], "scene") == 0, "scene roots");

        var animations = Items(Field(root, "animations"), "animations");
        Need(animations.GetArrayLength() == 1, "animations");
        var animation = Only(animations[0], "animation", ["name", "channels", "samplers"]);
        Need(Field(animation, "name").ValueKind == JsonValueKind.String, "animation");
        var channels = Items(Field(animation, "channels"), "animation channels");
        var samplers = Items(Field(animation, "samplers"), "animation samplers");
        // There is one sampler per channel, and channel ci must use sampler ci.
        Need(channels.GetArrayLength() > 0 && channels.GetArrayLength() == samplers.GetArrayLength(),
            "animation channels");
        var rotations = new int[n];
        Array.Fill(rotations, -1);
        int place = -1;     // the hip's
        int times = -1;
        for (int ci = 0; ci < channels.GetArrayLength(); ci++)
        {
            var channel = Only(channels[ci], "channel", ["sampler", "target"]);
            var target = Only(Field(channel, "target"), "channel target", ["node", "path"]);
            Need(Int(Field(channel, "sampler"), "channel") == ci, "channel sampler");
            var sampler = Only(samplers[ci], "sampler", ["input", "output", "interpolation"]);
            // A missing interpolation counts as LINEAR; any other mode is refused.
            Need(!sampler.TryGetProperty("interpolation", out var interpolation)
                    || interpolation.ValueKind == JsonValueKind.String && interpolation.GetString() == "LINEAR",
                "sampler interpolation");
            int node = Int(Field(target, "node"), "channel node");
            var path = Field(target, "path");
            Need(node >= 0 && node < n && path.ValueKind == JsonValueKind.String, "channel target");
            bool turns = path.GetString() == "rotation";
            // Only rotations, or the translation of node 0, are allowed; a scale or weights
            // channel is refused here.
            Need(turns || path.GetString() == "translation" && node == 0, "only the hip moves");
            // Each node may have one rotation channel, and the hip one translation channel.
            Need(turns ? rotations[node] < 0 : place < 0, "duplicate channel");
            // Every output shares one time accessor: the clip's keyframes are the file's.
            int input = Int(Field(sampler, "input"), "sampler");
            // Every sampler must name the same time accessor, so all channels share one set of
            // keyframes.
            Need(times < 0 || input == times, "channels share one time accessor");
            times = input;
            if (turns)
                rotations[node] = Int(Field(sampler, "output"), "sampler");
            else
                place = Int(Field(sampler, "output"), "sampler");
        }
        Need(place >= 0, "the hip does not move");
        // Every node needs a rotation channel, not just the nodes that move.
        for (int j = 0; j < n; j++)
            if (rotations[j] < 0)
                throw Fault("the clip does not turn " + ClipRig.Names[j]);

        // The sampling instants: from zero, evenly spaced, strictly increasing.
        var (timesAt, frames) = Values(times, 1, "keyframe times");
        Need(frames >= 2, "fewer than two keyframes");
        // The second time sets the rate. Each later time may stray from i × rate by 0.0001 × rate
        // × i + 1e-6: at a rate of 1/30 and i = 30 that allows about ±0.000101 around 1.
        Need(Float(timesAt) == 0f, "keyframe times start at 0");
        float rate = Float(timesAt + 4);
        Need(rate > 0f, "keyframe times increase");
        for (int i = 2; i < frames; i++)
        {
            float time = Float(timesAt + i * 4);
            if (Math.Abs(time - i * rate) > 0.0001f * rate * i + 1e-6f)
                throw Fault("keyframes are not evenly spaced");
            if (!(time > Float(timesAt + (i - 1) * 4)))
                throw Fault("keyframe times increase");
        }
        // The time accessor must declare min and max, matching the first and last times exactly.
        var timeAccessor = accessors[times];
        Need(timeAccessor.TryGetProperty("min", out var tmin)
             && timeAccessor.TryGetProperty("max", out var tmax)
             && Numbers(tmin, 1, "time bounds")[0] == 0f
             && Numbers(tmax, 1, "time bounds")[0] == Float(timesAt + (frames - 1) * 4),
            "time bounds");

        var hip = new Vector3[frames];
        // The hip places are VEC3 floats, 12 bytes each, one per keyframe.
        var (hipPlace, hipCount) = Values(place, 3, "hip place");
        Need(hipCount == frames, "hip place");
        for (int f = 0; f < frames; f++)
            hip[f] = new Vector3(Float(hipPlace + f * 12), Float(hipPlace + f * 12 + 4), Float(hipPlace + f * 12 + 8));

        var local = new Quaternion[frames * n];
        for (int j = 0; j < n; j++)
        {
            // Each joint's turns are VEC4 floats in x, y, z, w order, 16 bytes each.
            var (at, count) = Values(rotations[j], 4, "joint turns");
            Need(count == frames, "joint turns");
            for (int f = 0; f < frames; f++)
            {
                var q = new Quaternion(Float(at + f * 16), Float(at + f * 16 + 4), Float(at + f * 16 + 8),
                                       Float(at + f * 16 + 12));
                // Off the unit turns by more than a thousandth is not a turn this library takes;
                // within that, the turn is normalized.
                if (Math.Abs(q.Length() - 1f) > 1e-3f)
                    throw Fault("rotation is not a unit quaternion: " + ClipRig.Names[j]);
                // Stored as the file gives them, relative to the parent, in the same layout
                // FromTurns builds.
                local[f * n + j] = Quaternion.Normalize(q);
            }
        }

        // Joints equals n, so a body-only file yields a clip of twenty joints.
        return new JointClip(rate, n, local, hip);
    }

    private static uint U32(byte[] bytes, int at) => BitConverter.ToUInt32(bytes, at);

    /// <summary>This format's reason for refusing.</summary>
    private static FormatException Fault(string detail) => new("not a Forge animation file: " + detail);

    private static void Need(bool ok, string detail)
    {
        if (!ok) throw Fault(detail);
    }

    /// <summary>
    /// Checks only that no unlisted field appears; Field enforces which ones are required.
    /// </summary>
    private static JsonElement Only(
        JsonElement value, string where, params string[] names)
    {
        Need(value.ValueKind == JsonValueKind.Object, where);
        foreach (var child in value.EnumerateObject())
            if (Array.IndexOf(names, child.Name) < 0)
                throw Fault("unexpected field " + child.Name + " in " + where);
        return value;
    }

    private static JsonElement Field(JsonElement value, string name)
        => value.TryGetProperty(name, out var field) ? field : throw Fault("no " + name);

    private static JsonElement Items(JsonElement value, string where)
    {
        Need(value.ValueKind == JsonValueKind.Array, where);
        return value;
    }

    /// <summary>
    /// Refuses strings, fractions and numbers outside the int range.
    /// </summary>
    private static int Int(JsonElement value, string where)
    {
        int n = 0;
        Need(value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out n), where);
        return n;
    }

    /// <summary>
    /// A missing field reads as zero, but a present one must still be an integer.
    /// </summary>
    private static int Optional(JsonElement row, string name, string where)
        => row.TryGetProperty(name, out var value) ? Int(value, where) : 0;

    /// <summary>
    /// Needs exactly size finite numbers that fit a float.
    /// </summary>
    private static float[] Numbers(JsonElement value, int size, string where)
    {
        Need(value.ValueKind == JsonValueKind.Array && value.GetArrayLength() == size, where);
        float[] numbers = new float[size];
        for (int n = 0; n < size; n++)
            Need(value[n].ValueKind == JsonValueKind.Number
                 && value[n].TryGetSingle(out numbers[n]) && float.IsFinite(numbers[n]), where);
        return numbers;
    }

    /// <summary>
    /// Each axis is checked on its own; a tolerance of zero asks for exact equality.
    /// </summary>
    private static bool Near(float[] value, Vector3 to, float tolerance)
        => Math.Abs(value[0] - to.X) <= tolerance && Math.Abs(value[1] - to.Y) <= tolerance
           && Math.Abs(value[2] - to.Z) <= tolerance;
}
