using System;
using System.Collections.Generic;
using ForgeCore;
using UnityEngine;
using UnityEngine.Rendering;

namespace ForgeVisual;

// Claims on an outline channel: each claim is a priority, and a slot draws only while it
// holds the highest one at its key. Entries carry a generation so a holder cannot release a
// claim it did not take, and a deadline after which Expire drops the claim.
internal sealed class OutlineClaims
{
    long[] _key = new long[16];
    long[] _stamp = new long[16];
    int[] _priority = new int[16];
    int[] _generation = new int[16];
    float[] _until = new float[16];
    bool[] _used = new bool[16];
    int _high, _live;
    long _clock;

    public int Capacity => _high;
    public int Count => _live;
    public bool Live(int slot) => slot >= 0 && slot < _high && _used[slot];
    public long Key(int slot) => _key[slot];
    public int Priority(int slot) => _priority[slot];

    public int Generation(int slot) => slot < 0 || slot >= _high ? 0 : _generation[slot];

    public int Add(long key, int priority, float until)
    {
        int slot = -1;
        for (int i = 0; i < _high; i++)
        {
            if (!_used[i])
            {
                slot = i;
                break;
            }
        }

        if (slot < 0)
        {
            if (_high == _used.Length)
                Grow();
            // _high only rises. Freed slots below it are reused lowest first, and Clear and Expire
            // never lower it.
            slot = _high++;
        }

        _used[slot] = true;
        _key[slot] = key;
        _priority[slot] = priority;
        _until[slot] = until;
        _stamp[slot] = ++_clock;
        _live++;
        return slot;
    }

    public bool Remove(int slot, int generation)
    {
        if (!Live(slot) || _generation[slot] != generation)
            return false;
        Free(slot);
        return true;
    }

    public bool Expire(float now)
    {
        bool any = false;
        for (int i = 0; i < _high; i++)
        {
            // A deadline equal to now already expires.
            if (_used[i] && now >= _until[i])
            {
                Free(i);
                any = true;
            }
        }

        return any;
    }

    // The slot holding a key's highest priority, the newest among equals.
    public int Winner(long key)
    {
        int best = -1;
        for (int slot = 0; slot < _high; slot++)
        {
            if (!_used[slot] || _key[slot] != key)
                continue;
            // Equal priorities go to the higher stamp, which is the later Add.
            if (best < 0 || _priority[slot] > _priority[best]
                || (_priority[slot] == _priority[best] && _stamp[slot] > _stamp[best]))
                best = slot;
        }

        return best;
    }

    public bool Overrides(long key, int priority)
    {
        int slot = Winner(key);
        // An equal priority counts as overriding, so a new claim has to be strictly higher to win.
        return slot >= 0 && _priority[slot] >= priority;
    }

    public void Clear()
    {
        for (int i = 0; i < _high; i++)
        {
            if (_used[i])
                Free(i);
        }
    }

    void Free(int slot)
    {
        _used[slot] = false;
        // Free bumps the generation, so a handle kept from before the slot was reused no longer
        // matches in Remove. Add leaves the generation alone, so the caller reads Generation after
        // Add to hold its claim.
        _generation[slot]++;
        _live--;
    }

    void Grow()
    {
        int n = _used.Length * 2;
        Array.Resize(ref _key, n);
        Array.Resize(ref _stamp, n);
        Array.Resize(ref _priority, n);
        Array.Resize(ref _generation, n);
        Array.Resize(ref _until, n);
        Array.Resize(ref _used, n);
    }
}

// Everything drawn on an enemy, counted and chosen once for the whole scene.
public sealed class EnemyOutlineTracker
{
    bool[] _used = new bool[64];
    int[] _generation = new int[64];
    float[] _x = new float[64];
    float[] _y = new float[64];
    float[] _z = new float[64];
    EnemyAlert[] _state = new EnemyAlert[64];
    int[] _selSlot = new int[128];
    int[] _selGen = new int[128];
    EnemyAlert[] _selState = new EnemyAlert[128];
    readonly int[] _newSlot = new int[128];
    readonly float[] _newDist = new float[128];
    int[] _nextSlot = new int[128];
    int[] _nextGen = new int[128];
    EnemyAlert[] _nextState = new EnemyAlert[128];
    int _high, _cursor;

    public int Capacity => _high;
    public int SelectedCount { get; private set; }

    public bool Used(int slot) => slot >= 0 && slot < _high && _used[slot];

    public int Generation(int slot) => Used(slot) ? _generation[slot] : 0;

    public EnemyAlert State(int slot) => Used(slot) ? _state[slot] : EnemyAlert.Off;

    // Hands out slots round robin over the given count; -1 when the count is not positive.
    public int NextSlot(int slotCount)
    {
        if (slotCount <= 0)
            return -1;
        // The cursor wraps when the count shrinks below it.
        if (_cursor >= slotCount)
            _cursor = 0;
        return _cursor++;
    }

    public void Set(int slot, int generation, float x, float y, float z, EnemyAlert state)
    {
        if (slot < 0)
            return;
        if (slot >= _used.Length)
            Grow(slot + 1);
        // _high marks one past the highest slot ever set; Release does not lower it.
        if (slot >= _high)
            _high = slot + 1;
        _used[slot] = true;
        _generation[slot] = generation;
        _x[slot] = x;
        _y[slot] = y;
        _z[slot] = z;
        _state[slot] = state;
    }

    // True when the slot was selected for drawing, so the caller rebuilds its chosen set.
    public bool Release(int slot)
    {
        if (!Used(slot))
            return false;
        _used[slot] = false;
        _state[slot] = EnemyAlert.Off;
        // The slot stays in the selection until the next Select, which skips it because it is no
        // longer used.
        return IsSelected(slot);
    }

    public bool IsSelected(int slot)
    {
        for (int i = 0; i < SelectedCount; i++)
        {
            if (_selSlot[i] == slot)
                return true;
        }

        return false;
    }

    public int SelectedSlot(int index) => _selSlot[index];
    public EnemyAlert SelectedState(int index) => _selState[index];

    public void ClearSelection() => SelectedCount = 0;

    public bool Select(EnemyOutlineStyle style, float cx, float cy, float cz, float fx, float fy, float fz)
    {
        // The clamp keeps the choice within the 128-entry selection buffers, which never grow.
        int max = Math.Clamp(style.MaxEnemies, 1, 128);
        float range2 = style.Range * style.Range;
        // This is compared with squared distances, so 9 means three units. The cutoff below is a
        // cosine: with a unit forward vector, an enemy more than about 96 degrees off the view is
        // dropped, since acos(-0.1) is about 95.7 degrees.
        const float near = 9f;
        int count = 0;
        for (int i = 0; i < _high; i++)
        {
            if (!_used[i] || _state[i] == EnemyAlert.Off)
                continue;
            float dx = _x[i] - cx;
            float dy = _y[i] - cy;
            float dz = _z[i] - cz;
            float dist = dx * dx + dy * dy + dz * dz;
            if (dist > range2)
                continue;
            // An enemy within three units always qualifies; one further out that is
            // already behind the view does not, or turning would chase it.
            if (dist > near && dx * fx + dy * fy + dz * fz < OutlineRules.ViewCosine * MathF.Sqrt(dist))
                continue;
            // _newDist stays sorted nearest first. When the list is full, a candidate no nearer
            // than the farthest kept one is skipped, so a tie keeps the lower slot.
            if (count == max && dist >= _newDist[count - 1])
                continue;
            // When the list is full, the farthest entry is overwritten and the new one shifts into
            // place. The strict comparison keeps equal distances in slot order.
            int k = count < max ? count++ : count - 1;
            while (k > 0 && _newDist[k - 1] > dist)
            {
                _newDist[k] = _newDist[k - 1];
                _newSlot[k] = _newSlot[k - 1];
                k--;
            }

            _newDist[k] = dist;
            _newSlot[k] = i;
        }

        // Slot order, so the same scene draws through the same slots in any order.
        for (int a = 0; a < count; a++)
        {
            int v = _newSlot[a];
            int k = a;
            while (k > 0 && _nextSlot[k - 1] > v)
            {
                _nextSlot[k] = _nextSlot[k - 1];
                k--;
            }

            _nextSlot[k] = v;
        }

        // Returns false when the same slots hold the same generation and state, so the caller
        // rebuilds only on a real change.
        bool changed = count != SelectedCount;
        for (int i = 0; i < count; i++)
        {
            int slot = _nextSlot[i];
            _nextGen[i] = _generation[slot];
            _nextState[i] = _state[slot];
            if (!changed && (_selSlot[i] != slot || _selGen[i] != _nextGen[i] || _selState[i] != _nextState[i]))
                changed = true;
        }

        if (!changed)
            return false;

        (_selSlot, _nextSlot) = (_nextSlot, _selSlot);
        (_selGen, _nextGen) = (_nextGen, _selGen);
        (_selState, _nextState) = (_nextState, _selState);
        SelectedCount = count;
        return true;
    }

    void Grow(int needed)
    {
        int n = _used.Length;
        // Doubles until the slot fits: 64 slots asked for slot 199 grow to 256.
        while (n < needed)
            n *= 2;
        Array.Resize(ref _used, n);
        Array.Resize(ref _generation, n);
        Array.Resize(ref _x, n);
        Array.Resize(ref _y, n);
        Array.Resize(ref _z, n);
        Array.Resize(ref _state, n);
    }
}

// Live effect bodies, with released ones kept for reuse while they are still usable.
internal sealed class PooledBodies<T> where T : class
{
    readonly List<T> _live = new();
    readonly Stack<T> _free = new();

    internal int LiveCount => _live.Count;
    internal T this[int index] => _live[index];

    internal T Reuse(Func<T, bool> usable)
    {
        while (_free.Count > 0)
        {
            // A popped body that is no longer usable is dropped from the pool for good. The body
            // returned is not added to the live list; the caller adds it.
            T body = _free.Pop();
            if (usable(body))
                return body;
        }

        return null;
    }

    internal void Add(T item) => _live.Add(item);

    internal void RemoveAt(int index) => _live.RemoveAt(index);

    internal bool Release(T item, Action<T> hide, bool usable)
    {
        // A body that is not live is refused, so a second release never pushes it onto the free
        // stack twice. Contains and Remove are linear in the live count.
        if (!_live.Contains(item))
            return false;
        hide(item);
        _live.Remove(item);
        if (usable)
            _free.Push(item);
        return true;
    }
}

// One text in both languages, so the catalogue never hides a picker's name behind
// whichever language the engine was launched in.
public readonly struct ProceduralLabel
{
    public ProceduralLabel(string en, string zh)
    {
        En = en;
        Zh = zh;
    }

    public string En { get; }
    public string Zh { get; }
}

// A value the mod reads from its picker's Number row.
public sealed class ProceduralParam
{
    internal ProceduralParam(
        int index, string name, ProceduralLabel label, string unit,
        float min, float max, float step, float @default)
    {
        Index = index;
        Name = name;
        Label = label;
        Unit = unit;
        Min = min;
        Max = max;
        Step = step;
        Default = @default;
    }

    public int Index { get; }
    public string Name { get; }
    public ProceduralLabel Label { get; }

    // The unit the catalogue labels the value with.
    public string Unit { get; }
    public float Min { get; }
    public float Max { get; }
    public float Step { get; }
    public float Default { get; }

    // Keeps the value inside the author's limits; a value that is not finite falls back to
    // the default.
    public float Clamp(float value)
    {
        if (!float.IsFinite(value))
            return Default;
        // Parse guarantees Min is below Max, so Math.Clamp cannot throw for a catalogue param.
        // Step is not applied here.
        return Math.Clamp(value, Min, Max);
    }
}

// A colour the mod reads from its picker, as red, green, blue and alpha from 0 to 1.
public sealed class ProceduralColour
{
    readonly float[] _default;

    internal ProceduralColour(int index, string name, ProceduralLabel label, float[] @default)
    {
        Index = index;
        Name = name;
        Label = label;
        _default = @default;
    }

    public int Index { get; }
    public string Name { get; }
    public ProceduralLabel Label { get; }

    public IReadOnlyList<float> Default => _default;
}

// One effect the catalogue offers, with its own numbers and one to four colours.
public sealed class ProceduralProgram
{
    internal ProceduralProgram(
        int index, string name, ProceduralLabel label,
        ProceduralParam[] parameters, ProceduralColour[] colours)
    {
        Index = index;
        Name = name;
        Label = label;
        Params = parameters;
        Colours = colours;
    }

    public int Index { get; }
    public string Name { get; }
    public ProceduralLabel Label { get; }
    public IReadOnlyList<ProceduralParam> Params { get; }
    public IReadOnlyList<ProceduralColour> Colours { get; }

    // The parameter carrying a name, null when the effect has none under it, so a caller can
    // ask for a value without knowing every effect's order.
    public ProceduralParam Param(string name)
    {
        foreach (ProceduralParam param in Params)
        {
            if (param.Name == name)
                return param;
        }

        return null;
    }
}

// Data/fx-programs.json turned into what the picker lists.
public sealed class ProceduralCatalog
{
    public const string Format = "forge-fx-programs";
    public const string Version = "1.0.0";
    public const int MaxParams = 8;
    public const int MaxColours = 4;

    ProceduralCatalog(ProceduralProgram[] programs, ProceduralParam[] transform)
    {
        Programs = programs;
        Transform = transform;
    }

    public IReadOnlyList<ProceduralProgram> Programs { get; }

    // The params every program has whatever it draws: the shared transform part.
    public IReadOnlyList<ProceduralParam> Transform { get; }

    public ProceduralProgram Find(string name)
    {
        foreach (ProceduralProgram program in Programs)
        {
            if (program.Name == name)
                return program;
        }

        return null;
    }

    public static ProceduralCatalog Parse(string json)
    {
        using var doc = System.Text.Json.JsonDocument.Parse(json);
        System.Text.Json.JsonElement root = doc.RootElement;

        if (Text(root, "format", "catalogue") != Format)
            throw new FormatException("the catalogue's format is not " + Format);
        if (!root.TryGetProperty("version", out System.Text.Json.JsonElement version)
            || version.ValueKind != System.Text.Json.JsonValueKind.String
            || version.GetString() != Version)
            throw new FormatException("the catalogue's version is not " + Version + "; regenerate it from the current Data/fx-programs.json");

        System.Text.Json.JsonElement limits = Get(root, "limits", "catalogue");
        // The file has to agree with these constants, so its numbers fit the picker's fixed rows.
        if (Number(limits, "params", "limits") != MaxParams
            || Number(limits, "colours", "limits") != MaxColours)
            throw new FormatException("the catalogue's limits are not " + MaxParams + " numbers and " + MaxColours + " colours");

        ProceduralParam[] transform = Params(Get(root, "transform", "catalogue"), "transform", TransformNames.Length);
        // The transform entries must carry these names in this order, since callers find them by
        // position.
        for (int i = 0; i < TransformNames.Length; i++)
        {
            if (transform[i].Name != TransformNames[i])
                throw new FormatException("transform entry " + i + " is not " + TransformNames[i]);
        }

        System.Text.Json.JsonElement programs = Get(root, "programs", "catalogue");
        // An empty list is refused, so Programs always has at least one entry and Find can fail
        // only on the name.
        if (programs.ValueKind != System.Text.Json.JsonValueKind.Array || programs.GetArrayLength() == 0)
            throw new FormatException("the catalogue lists no programs");

        var list = new List<ProceduralProgram>();
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (System.Text.Json.JsonElement item in programs.EnumerateArray())
        {
            string name = Text(item, "name", "program " + list.Count);
            if (!Identifier(name))
                throw new FormatException("program name '" + name + "' is not a letter followed by letters and digits");
            if (!names.Add(name))
                throw new FormatException("program '" + name + "' is listed twice");

            string where = "program " + name;
            // A program may have no params at all, but it needs one to four colours.
            ProceduralParam[] ownParams = Params(Get(item, "params", where), where, MaxParams);

            System.Text.Json.JsonElement colourList = Get(item, "colours", where);
            if (colourList.ValueKind != System.Text.Json.JsonValueKind.Array
                || colourList.GetArrayLength() == 0 || colourList.GetArrayLength() > MaxColours)
                throw new FormatException(where + " has " + (colourList.ValueKind == System.Text.Json.JsonValueKind.Array ? colourList.GetArrayLength() : 0) + " colours; 1 to " + MaxColours + " are allowed");

            var colours = new List<ProceduralColour>();
            foreach (System.Text.Json.JsonElement c in colourList.EnumerateArray())
            {
                string colourName = Text(c, "name", where + " colour " + colours.Count);
                colours.Add(new ProceduralColour(
                    colours.Count, colourName, Label(c, where + " colour " + colourName),
                    Colour(Text(c, "default", where + " colour " + colourName), where + " colour " + colourName)));
            }

            // Index is the program's position in the file, so reordering the file changes indexes.
            list.Add(new ProceduralProgram(list.Count, name, Label(item, where), ownParams, colours.ToArray()));
        }

        return new ProceduralCatalog(list.ToArray(), transform);
    }

    public static readonly string[] TransformNames = { "scale", "rotation", "spin", "intensity" };

    static ProceduralParam[] Params(System.Text.Json.JsonElement list, string where, int max)
    {
        if (list.ValueKind != System.Text.Json.JsonValueKind.Array || list.GetArrayLength() > max)
            throw new FormatException(where + " has " + (list.ValueKind == System.Text.Json.JsonValueKind.Array ? list.GetArrayLength() : 0) + " numbers; at most " + max + " are allowed");

        var parameters = new List<ProceduralParam>();
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (System.Text.Json.JsonElement item in list.EnumerateArray())
        {
            string name = Text(item, "name", where + " number " + parameters.Count);
            string pwhere = where + " number " + name;
            if (!Identifier(name) || !names.Add(name))
                throw new FormatException(pwhere + " is not a unique name of letters and digits");

            float min = Number(item, "min", pwhere);
            float maxValue = Number(item, "max", pwhere);
            float step = Number(item, "step", pwhere);
            float def = Number(item, "default", pwhere);
            // Written as a negation so a min equal to max is refused as well. A step of 0 is
            // allowed.
            if (!(min < maxValue))
                throw new FormatException(pwhere + ": min is not below max");
            if (step < 0 || step > maxValue - min)
                throw new FormatException(pwhere + ": the step is outside 0 to the range");
            if (def < min || def > maxValue)
                throw new FormatException(pwhere + ": the default is outside the range");

            parameters.Add(new ProceduralParam(
                parameters.Count, name, Label(item, pwhere), Text(item, "unit", pwhere),
                min, maxValue, step, def));
        }

        return parameters.ToArray();
    }

    static bool Identifier(string name)
    {
        static bool Letter(char c) => c is >= 'a' and <= 'z' or >= 'A' and <= 'Z';
        if (name.Length == 0 || !Letter(name[0]))
            return false;
        foreach (char c in name)
        {
            // Only ASCII letters and digits pass, and the first character must be a letter.
            if (!Letter(c) && c is < '0' or > '9')
                return false;
        }

        return true;
    }

    static ProceduralLabel Label(System.Text.Json.JsonElement e, string where)
    {
        System.Text.Json.JsonElement label = Get(e, "label", where);
        return new ProceduralLabel(Text(label, "en", where + " label"), Text(label, "zh", where + " label"));
    }

    // #RRGGBB or #RRGGBBAA; alpha is full when it is left out.
    internal static float[] Colour(string hex, string where)
    {
        if ((hex.Length != 7 && hex.Length != 9) || hex[0] != '#'
            || !uint.TryParse(hex.AsSpan(1), System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out uint bits))
            throw new FormatException(where + ": '" + hex + "' is not #RRGGBB or #RRGGBBAA");
        if (hex.Length == 7)
            bits = (bits << 8) | 0xffu;
        return new[]
        {
            (bits >> 24 & 0xffu) / 255f, (bits >> 16 & 0xffu) / 255f,
            (bits >> 8 & 0xffu) / 255f, (bits & 0xffu) / 255f,
        };
    }

    static System.Text.Json.JsonElement Get(
        System.Text.Json.JsonElement e, string name, string where)
    {
        if (e.ValueKind != System.Text.Json.JsonValueKind.Object || !e.TryGetProperty(name, out System.Text.Json.JsonElement item))
            throw new FormatException(where + " has no " + name);
        return item;
    }

    static string Text(System.Text.Json.JsonElement e, string name, string where)
    {
        System.Text.Json.JsonElement item = Get(e, name, where);
        // An empty string counts as missing.
        if (item.ValueKind != System.Text.Json.JsonValueKind.String || item.GetString() is not { Length: > 0 } value)
            throw new FormatException(where + ": " + name + " is not a text");
        return value;
    }

    static float Number(System.Text.Json.JsonElement e, string name, string where)
    {
        System.Text.Json.JsonElement item = Get(e, name, where);
        // A NaN or infinite value is refused, so every Min, Max, Step and Default is finite.
        if (item.ValueKind != System.Text.Json.JsonValueKind.Number || !float.IsFinite(item.GetSingle()))
            throw new FormatException(where + ": " + name + " is not a number");
        return item.GetSingle();
    }
}

/// <summary>
/// Which bone path each <c>ClipRig</c> joint is bound to, filled in by name through
/// <see cref="Bone"/>, with the checks a bound skeleton's rest pose has to pass.
/// </summary>
public sealed class RigMap
{
    /// <summary>
    /// One path per joint index, filled by Bone through the index of the name in ClipRig.Names.
    /// </summary>
    readonly string[] _paths = new string[ClipRig.Count];
    // How far a bone may lean from the rig's rest direction before the map is reported.
    const float StandingLimitDegrees = 60f;

    static readonly int[] BodyRequired = { 0, 1, 2, 4, 5, 7, 11, 12, 15, 16, 19 };

    static readonly int[] ArmsRequired = { 11, 12, 15, 16 };

    // The leg bones whose lean is measured against the rig's rest direction.
    static readonly (int From, int To)[] Standing = { (0, 7), (1, 2), (2, 3), (4, 5), (5, 6) };

    /// <summary>Every problem found in a rest pose, each after a space; <c>""</c> when there is none.</summary>
    /// <remarks>
    /// Two joints resting on one point are reported for every shape; the lean of the legs and
    /// which side the left limbs sit on only for a whole body.
    /// </remarks>
    public static string Check(bool[] present, System.Numerics.Vector3[] rest, RigShape shape)
    {
        string problems = "";
        for (int joint = 0; joint < ClipRig.Count; joint++)
        {
            // Only the first neighbour present alongside this joint is measured; the break ends
            // the search after that one test.
            foreach (int next in JointRetarget.Toward[joint])
            {
                if (!present[joint] || !present[next])
                    continue;
                if ((rest[next] - rest[joint]).Length() < 0.005f)
                    problems += " " + ClipRig.Names[joint] + " and " + ClipRig.Names[next] + " rest on one point.";
                break;
            }
        }

        if (shape != RigShape.Body)
            return problems;

        foreach ((int from, int to) in Standing)
        {
            if (!present[from] || !present[to])
                continue;
            float dot = System.Numerics.Vector3.Dot(
                System.Numerics.Vector3.Normalize(rest[to] - rest[from]), ClipRig.RestDirection(from, to));
            // The dot is clamped because rounding can push it just past 1 or -1, where Acos gives
            // NaN and the lean would go unreported. When the two joints rest on one point,
            // Normalize of the zero vector gives NaN, Clamp passes NaN through, the test below is
            // false, and only the one-point problem is reported.
            float degrees = MathF.Acos(Math.Clamp(dot, -1f, 1f)) * 180f / MathF.PI;
            if (degrees > StandingLimitDegrees)
                problems += " " + ClipRig.Names[from] + " rests " + degrees.ToString("0")
                    + " degrees from where it stands on the rig: the map is wrong or the root is not upright.";
        }

        // In a correct rest pose, joint 1 sits at a lower x than joint 4, and joint 11 at a lower
        // x than joint 15.
        if (present[1] && present[4] && rest[1].X > rest[4].X)
            problems += " leftUpperLeg is on the body's right: the sides are swapped or the root faces backwards.";
        if (present[11] && present[15] && rest[11].X > rest[15].X)
            problems += " leftUpperArm is on the body's right: the sides are swapped or the root faces backwards.";

        return problems;
    }

    /// <summary>
    /// The joints a map has to address for <paramref name="shape"/>: declared in one place so
    /// an adapter reads the bones before it binds them and the binder checks that the map
    /// holds all of them, instead of hard-coding a list a shape change would have to chase.
    /// </summary>
    public static int[] Required(RigShape shape) => shape == RigShape.Arms ? ArmsRequired : BodyRequired;

    /// <summary>
    /// Whether the left leg rests on the body's right, and the left arm too when both arms are
    /// there: the root then faces away from where the body stands.
    /// </summary>
    internal static bool FacesBackwards(bool[] present, System.Numerics.Vector3[] rest)
        => present[1] && present[4] && rest[1].X > rest[4].X
            && (!present[11] || !present[15] || rest[11].X > rest[15].X);

    /// <summary>
    /// Turns every present joint half a turn about the up axis: its rest position is mirrored
    /// in x and z and its rotation is turned by the same quaternion.
    /// </summary>
    internal static void TurnAround(bool[] present, System.Numerics.Vector3[] rest, System.Numerics.Quaternion[] rotation)
    {
        // This quaternion is half a turn about y. Applying it on the left turns each rotation
        // after its own. The loop runs over rest.Length, so present and rotation must be at least
        // that long.
        var turn = new System.Numerics.Quaternion(0, 1, 0, 0);
        for (int joint = 0; joint < rest.Length; joint++)
        {
            if (!present[joint])
                continue;
            rest[joint] = new System.Numerics.Vector3(-rest[joint].X, rest[joint].Y, -rest[joint].Z);
            rotation[joint] = turn * rotation[joint];
        }
    }

    /// <summary>Clears a hand entirely when only part of its chain is there.</summary>
    internal static void DropBrokenFingers<T>(bool[] present, T[] bones) where T : class
    {
        // Each hand is a block of 15 joints, 20 to 34 and 35 to 49. A hand is kept whole or
        // cleared, so later code never sees half a chain.
        foreach (int hand in new[] { 20, 35 })
        {
            int there = 0;
            for (int joint = hand; joint < hand + 15; joint++)
                if (present[joint]) there++;
            if (there is 0 or 15)
                continue;

            for (int joint = hand; joint < hand + 15; joint++)
            {
                present[joint] = false;
                bones[joint] = null;
            }
        }
    }

    public RigMap Bone(string joint, string path)
    {
        int index = Array.IndexOf(ClipRig.Names, joint);
        if (index < 0)
            throw new ArgumentException("ClipRig has no joint " + joint + ".", nameof(joint));
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("A bone needs a path.", nameof(path));
        _paths[index] = path;
        return this;
    }

    internal string PathOf(int joint) => _paths[joint];
}

// Shake settings and how a shake fades with distance.
internal static class ShakeMath
{
    // A configured strength kept between 0 and 1; a value that is not a number counts as full.
    internal static float Setting(float configured)
    {
        // Infinities are not NaN and clamp to 0 or 1.
        if (float.IsNaN(configured))
            return 1f;
        return Math.Clamp(configured, 0f, 1f);
    }

    // Full strength up to the inner distance, falling to nothing at the range.
    internal static float Falloff(float distance, float inner, float range)
    {
        // Written as negations so that a NaN range or distance also returns 0.
        if (!(range > 0f) || !(distance < range))
            return 0f;
        if (distance <= inner)
            return 1f;
        // With inner 2 and range 10, distance 6 gives 1 - 4/8 = 0.5. If inner is at or past the
        // range, every distance that got this far is within inner, so this division never sees a
        // zero span.
        return 1f - (distance - inner) / (range - inner);
    }
}

// Shakes running at once, each fading linearly over its own time, and together never
// stronger than the cap a new one is admitted under.
internal sealed class ShakeStack
{
    readonly float[] _start;
    readonly float[] _seconds;
    readonly float[] _amplitude;

    internal ShakeStack(int capacity)
    {
        if (capacity <= 0)
            throw new ArgumentOutOfRangeException(nameof(capacity), "A stack holds at least one shake.");
        _start = new float[capacity];
        _seconds = new float[capacity];
        _amplitude = new float[capacity];
    }

    internal float Live(float now)
    {
        float total = 0f;
        for (int i = 0; i < _amplitude.Length; i++)
            total += Share(i, now);
        return total;
    }

    // The amplitude the new shake got, trimmed to what the cap leaves; it replaces the
    // weakest shake left in the stack.
    internal float Admit(float now, float amplitude, float seconds, float cap)
    {
        if (!(amplitude > 0f) || !(seconds > 0f) || !(cap > 0f))
            return 0f;
        // Room is what the cap leaves after the shakes still fading. With cap 1 and 0.7 live, a
        // 0.5 shake is admitted at 0.3.
        float room = cap - Live(now);
        if (room <= 0f)
            return 0f;

        float taken = Math.Min(amplitude, room);
        int weakest = 0;
        float least = float.MaxValue;
        // Empty or expired slots have a share of 0, so they are replaced before any live shake.
        // Ties go to the lowest index. Replacing a live shake drops what was left of it.
        for (int i = 0; i < _amplitude.Length; i++)
        {
            float share = Share(i, now);
            if (share < least)
            {
                least = share;
                weakest = i;
            }
        }

        _start[weakest] = now;
        _seconds[weakest] = seconds;
        _amplitude[weakest] = taken;
        return taken;
    }

    /// <summary>
    /// Zeroing amplitude is enough, because Share treats any amplitude of 0 or less as an empty
    /// slot.
    /// </summary>
    internal void Clear() => Array.Clear(_amplitude, 0, _amplitude.Length);

    float Share(int i, float now)
    {
        if (_amplitude[i] <= 0f)
            return 0f;
        float age = now - _start[i];
        // A start later than now, as after the clock goes back, counts as just started, at full
        // amplitude.
        if (age < 0f)
            age = 0f;
        // The fade is linear: amplitude 0.6 over 2 seconds gives 0.45 at half a second.
        return age >= _seconds[i] ? 0f : _amplitude[i] * (1f - age / _seconds[i]);
    }
}

// A fixed pool of slots: a free one is taken first, else the lowest-priority unpinned slot
// below the asked priority, the oldest among equals.
internal sealed class SlotBook
{
    readonly bool[] _live;
    readonly bool[] _pinned;
    readonly int[] _priority;
    readonly int[] _generation;
    readonly long[] _started;
    long _sequence;
    int _scan;

    internal SlotBook(int capacity)
    {
        if (capacity <= 0)
            throw new ArgumentOutOfRangeException(nameof(capacity), "A pool holds at least one item.");
        _live = new bool[capacity];
        _pinned = new bool[capacity];
        _priority = new int[capacity];
        _generation = new int[capacity];
        _started = new long[capacity];
    }

    internal int Capacity => _live.Length;
    internal int LiveCount { get; private set; }

    internal bool Live(int slot) => _live[slot];
    internal int Generation(int slot) => _generation[slot];

    internal int Take(int priority, bool pinned, out bool replaced)
    {
        replaced = false;
        int n = _live.Length;
        for (int i = 0; i < n; i++)
        {
            // The search for a free slot starts after the last one taken, so slots are handed out
            // round robin rather than always the lowest.
            int slot = (_scan + i) % n;
            if (_live[slot])
                continue;
            _scan = (slot + 1) % n;
            Start(slot, priority, pinned);
            LiveCount++;
            return slot;
        }

        int victim = -1;
        for (int slot = 0; slot < n; slot++)
        {
            // Only unpinned slots strictly below the asked priority can be taken, so an equal
            // priority never evicts. Among those, the lowest priority goes first, then the
            // earliest start; -1 when none qualifies.
            if (_pinned[slot] || _priority[slot] >= priority)
                continue;
            if (victim < 0 || _priority[slot] < _priority[victim]
                || (_priority[slot] == _priority[victim] && _started[slot] < _started[victim]))
                victim = slot;
        }

        if (victim < 0)
            return -1;
        // The victim was already live, so LiveCount stays the same. Start bumps its generation,
        // which lets the old holder see that the slot changed hands.
        replaced = true;
        Start(victim, priority, pinned);
        return victim;
    }

    internal void Free(int slot)
    {
        if (!_live[slot])
            return;
        _live[slot] = false;
        _pinned[slot] = false;
        _generation[slot]++;
        LiveCount--;
    }

    internal void Clear()
    {
        for (int i = 0; i < _live.Length; i++)
            Free(i);
    }

    void Start(int slot, int priority, bool pinned)
    {
        _live[slot] = true;
        _pinned[slot] = pinned;
        _priority[slot] = priority;
        _generation[slot]++;
        _started[slot] = ++_sequence;
    }
}

// Marks on surfaces: a free slot is taken first, else the oldest mark gives way.
internal sealed class DecalSlots
{
    readonly bool[] _live;
    readonly int[] _generation;
    readonly long[] _started;
    long _sequence;

    internal DecalSlots(int capacity)
    {
        if (capacity <= 0)
            throw new ArgumentOutOfRangeException(nameof(capacity), "A set of marks holds at least one.");
        _live = new bool[capacity];
        _generation = new int[capacity];
        _started = new long[capacity];
    }

    internal int Capacity => _live.Length;
    internal int LiveCount { get; private set; }

    internal bool Live(int slot) => _live[slot];
    internal int Generation(int slot) => _generation[slot];

    internal int Take()
    {
        int slot = -1;
        for (int i = 0; i < _live.Length; i++)
        {
            if (!_live[i])
            {
                slot = i;
                break;
            }

            // Slots seen before the first free one are compared by start order. A free slot ends
            // the scan and is used whatever was tracked. With capacity at least one, slot is never
            // left at -1.
            if (slot < 0 || _started[i] < _started[slot])
                slot = i;
        }

        // Reusing a live mark leaves LiveCount as it is. The generation bump makes Current false
        // for whoever held the old mark.
        if (!_live[slot])
            LiveCount++;
        _live[slot] = true;
        _generation[slot]++;
        _started[slot] = ++_sequence;
        return slot;
    }

    internal bool Current(int slot, int generation)
        => slot >= 0 && slot < _live.Length && _live[slot] && _generation[slot] == generation;

    internal void End(int slot)
    {
        if (!_live[slot])
            return;
        _live[slot] = false;
        _generation[slot]++;
        LiveCount--;
    }

    internal void Clear()
    {
        for (int i = 0; i < _live.Length; i++)
            End(i);
    }
}

internal static class DecalMath
{
    // The share of a mark's life it stays whole before fading: 0 for no life, 1 for no fade.
    internal static float Hold(float life, float fade)
    {
        // The negated test also sends a NaN life to 0, and a NaN fade below goes to 1.
        if (!(life > 0f))
            return 0f;
        if (!(fade > 0f))
            return 1f;
        // Life 4 with fade 1 holds for 0.75 of the life. A fade as long as the life or longer
        // holds for none of it.
        float hold = 1f - fade / life;
        return hold < 0f ? 0f : hold;
    }
}
