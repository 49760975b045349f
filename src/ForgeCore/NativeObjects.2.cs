using System;
using System.Diagnostics.CodeAnalysis;
using UnityEngine;

namespace ForgeCore;

/// <summary>Answers for Unity's destruction lies. Using a destroyed native object throws rather than
/// returning null, and a stored C# wrapper can still look alive. Game, Forge, and core services use
/// the same rule so every event waits for the game's actual native object to exist.</summary>
public static class NativeObjects
{
    /// <summary>
    /// A null reference, a collected wrapper, or a zero native pointer all count as gone; any one
    /// of them makes the object unusable.
    /// </summary>
    public static bool Gone([NotNullWhen(false)] UnityEngine.Object? target)
        => target == null || target.WasCollected || target!.m_CachedPtr == IntPtr.Zero;
}
