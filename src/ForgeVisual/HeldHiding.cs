using System;
using System.Collections.Generic;
using UnityEngine;

namespace ForgeVisual;

/// <summary>The held item's renderers switched off by <see cref="Models.HideHeld"/>. Disposing it releases the
/// holds, so each renderer goes back to what it had once no other hold keeps it off.</summary>
public sealed class HeldHiding : IDisposable
{
    private readonly List<Renderer> _hidden;

    internal HeldHiding(List<Renderer> hidden) => _hidden = hidden;

    public void Dispose() => HeldOff.ReleaseAll(_hidden);
}
