using System;
using System.Collections.Generic;
using UnityEngine;

namespace ForgeVisual;

/// <summary>A look put on a native object by <see cref="Models.Dress"/>. Disposing it takes the look off and shows
/// what it hid.</summary>
public sealed class Dressed : IDisposable
{
    private readonly List<Renderer> _hidden;

    internal Dressed(GameObject native, GameObject instance, List<Renderer> hidden, float scale)
    {
        Native = native;
        Instance = instance;
        _hidden = hidden;
        Scale = scale;
    }

    /// <summary>The object the look was put on.</summary>
    public GameObject Native { get; }

    /// <summary>The spawned look, a child of the native.</summary>
    public GameObject Instance { get; }

    /// <summary>What the fitting scaled the look by; 1 when it was not fitted.</summary>
    public float Scale { get; }

    public void Dispose()
    {
        if (Instance != null && !Instance.WasCollected) UnityEngine.Object.Destroy(Instance);
        Models.ShowRenderers(_hidden);
    }
}
