namespace ForgeUI;

/// <summary>A teammate's ammunition as one share.</summary>
internal static class TeammateAmmo
{
    /// <summary>
    /// The standard and special ammunition together against what both hold at most, 0 to 1; -1
    /// when neither has a capacity.
    /// </summary>
    internal static float Rel(float standard, float standardMax, float special, float specialMax)
    {
        var max = (standardMax > 0f ? standardMax : 0f) + (specialMax > 0f ? specialMax : 0f);
        if (!(max > 0f)) return -1f;
        var held = (standardMax > 0f ? System.Math.Max(0f, standard) : 0f) + (specialMax > 0f ? System.Math.Max(0f, special) : 0f);
        return Ease.Clamp01(held / max);
    }
}
