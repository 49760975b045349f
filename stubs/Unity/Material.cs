// Stand-in for Unity's Material, written from ForgeCore's callers: it keeps its shader, values and keywords.
namespace UnityEngine;

public class Material : Object
{
    private static readonly int ColorId = Shader.PropertyToID("_Color");
    private static readonly int MainTexId = Shader.PropertyToID("_MainTex");

    private Dictionary<int, object> _values = new();
    private HashSet<string> _keywords = new();

    public Material(nint pointer) : base(pointer)
    {
    }

    public Material() : base(0)
    {
    }

    public Material(Shader shader) : base(0)
    {
        this.shader = shader;
    }

    /// <summary>A copy of the source's shader, values and keywords.</summary>
    public Material(Material source) : base(0)
    {
        name = source.name;
        shader = source.shader;
        renderQueue = source.renderQueue;
        CopyPropertiesFromMaterial(source);
    }

    public Shader shader { get; set; }

    /// <summary>
    /// This stays 2000 until it is set, whatever the shader. In Unity, an unset queue reads as the
    /// shader's own queue.
    /// </summary>
    public int renderQueue { get; set; } = 2000;

    public bool enableInstancing { get; set; }

    public Color color
    {
        get => GetColor(ColorId);
        set => SetColor(ColorId, value);
    }

    public Texture mainTexture
    {
        get => GetTexture(MainTexId);
        set => SetTexture(MainTexId, value);
    }

    public string[] shaderKeywords
    {
        get => _keywords.ToArray();
        set
        {
            _keywords.Clear();
            if (value != null)
                _keywords.UnionWith(value);
        }
    }

    /// <summary>True for a property that the material holds a value for.</summary>
    public bool HasProperty(int nameID) => _values.ContainsKey(nameID);

    /// <summary>
    /// Like the int overload, this answers true only for values set on this material. Unity's
    /// HasProperty asks the shader instead, so a property the shader declares but nobody set
    /// answers false here and true in Unity.
    /// </summary>
    public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));

    public void SetFloat(int nameID, float value) => _values[nameID] = value;

    public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);

    public void SetInt(int nameID, int value) => _values[nameID] = (float)value;

    public void SetColor(int nameID, Color value) => _values[nameID] = value;

    public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);

    public void SetVector(int nameID, Vector4 value) => _values[nameID] = value;

    public void SetTexture(int nameID, Texture value) => _values[nameID] = value;

    public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);

    public float GetFloat(int nameID) => _values.TryGetValue(nameID, out var value) && value is float f ? f : 0f;

    public Color GetColor(int nameID) => _values.TryGetValue(nameID, out var value) && value is Color c ? c : default;

    public Vector4 GetVector(int nameID) => _values.TryGetValue(nameID, out var value) && value is Vector4 v ? v : default;

    public Texture GetTexture(int nameID) => _values.TryGetValue(nameID, out var value) ? value as Texture : null;

    public void EnableKeyword(string keyword) => _keywords.Add(keyword);

    public void DisableKeyword(string keyword) => _keywords.Remove(keyword);

    public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);

    internal override Object Copy()
    {
        var copy = (Material)base.Copy();
        copy._values = new Dictionary<int, object>(_values);
        copy._keywords = new HashSet<string>(_keywords);
        return copy;
    }

    public void CopyPropertiesFromMaterial(Material source)
    {
        foreach (var (id, value) in source._values)
            _values[id] = value;
        _keywords.UnionWith(source._keywords);
    }
}
