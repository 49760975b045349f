using UnityEngine;

namespace ForgeVisual;

/// <summary>How <see cref="Models.Dress"/> puts a look on a native object.</summary>
public sealed class DressOptions
{
    /// <summary>The options a null stands for: fitted to length, native hidden, on the native's layer.</summary>
    public static DressOptions Default { get; } = new();

    /// <summary>Scales the look up to the native's length along z, and lines it up with the native's near end.</summary>
    public bool FitLength { get; set; } = true;

    /// <summary>The look's turn in the native's frame, after its world rotation.</summary>
    public Quaternion Rotation { get; set; } = Quaternion.identity;

    /// <summary>The spawned look's name; <c>null</c> names it after the model.</summary>
    public string Name { get; set; }

    /// <summary>Hides the native's own mesh renderers while the look is on.</summary>
    public bool HideNative { get; set; } = true;

    /// <summary>The most the fitting may scale the look up by; below 1 acts as 1.</summary>
    public float MaxScale { get; set; } = 4f;

    /// <summary>Puts the whole look on the native's layer, so the same cameras draw it.</summary>
    public bool Layer { get; set; } = true;
}
