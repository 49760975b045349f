// Stand-in for Unity's MaterialPropertyBlock, written from ForgeCore's callers: it keeps the values set on it.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

/// <summary>
/// Values sit in a dictionary by property id; a getter finding no value of its type returns 0, a
/// zero vector or null.
/// </summary>
public sealed class MaterialPropertyBlock : Il2CppSystem.Object
{
    private readonly Dictionary<int, object> _values = new();

    public MaterialPropertyBlock(nint pointer) : base(pointer)
    {
    }

    public MaterialPropertyBlock() : base(0)
    {
    }

    public void SetFloat(int nameID, float value) => _values[nameID] = value;

    public void SetColor(int nameID, Color value) => _values[nameID] = value;

    public void SetVector(int nameID, Vector4 value) => _values[nameID] = value;

    public float GetFloat(int nameID) => _values.TryGetValue(nameID, out var value) && value is float f ? f : 0f;

    public Vector4 GetVector(int nameID) => _values.TryGetValue(nameID, out var value) && value is Vector4 v ? v : default;

    public Il2CppStructArray<Matrix4x4> GetMatrixArray(int nameID) =>
        _values.TryGetValue(nameID, out var value) && value is Matrix4x4[] m ? new Il2CppStructArray<Matrix4x4>(m) : null;

    /// <summary>Copies this block's values into another (a renderer's Get/SetPropertyBlock).</summary>
    internal void CopyTo(MaterialPropertyBlock other)
    {
        other._values.Clear();
        foreach (var (id, value) in _values)
            other._values[id] = value;
    }
}
