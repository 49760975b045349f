// Stand-in for Unity's Shader, written from ForgeCore's callers: names, property ids and global values; nothing is
// compiled or drawn.
using UnityEngine.Rendering;

namespace UnityEngine;

public class Shader : Object
{
    private static readonly Dictionary<string, int> Ids = new();
    private static readonly Dictionary<string, Shader> Found = new();
    private static readonly Dictionary<int, float> GlobalFloats = new();

    public Shader(nint pointer) : base(pointer)
    {
    }

    public Shader() : base(0)
    {
    }

    public bool isSupported { get; set; } = true;

    public int maximumLOD { get; set; } = -1;

    /// <summary>The same id for the same name, as in Unity.</summary>
    public static int PropertyToID(string name)
    {
        lock (Ids)
        {
            if (!Ids.TryGetValue(name, out var id))
                Ids[name] = id = Ids.Count + 1;
            return id;
        }
    }

    /// <summary>The shader of that name; one object per name.</summary>
    public static Shader Find(string name)
    {
        lock (Found)
        {
            if (!Found.TryGetValue(name, out var shader) || shader == null)
                Found[name] = shader = new Shader { name = name };
            return shader;
        }
    }

    /// <summary>The index of a declared property; shaders here declare none, so -1.</summary>
    public int FindPropertyIndex(string propertyName) => -1;

    public ShaderPropertyFlags GetPropertyFlags(int propertyIndex) => ShaderPropertyFlags.None;

    public static void SetGlobalFloat(int nameID, float value)
    {
        lock (GlobalFloats)
            GlobalFloats[nameID] = value;
    }
}
