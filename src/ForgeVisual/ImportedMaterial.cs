namespace ForgeVisual;

/// <summary>
/// One checked material of an imported model. Texture indices name the descriptor's own textures;
/// -1 is none. Record equality compares the colour arrays by reference, not element values.
/// </summary>
public sealed record ImportedMaterial(
    string Name, float[] BaseColor, int Texture, float Metallic, float Roughness,
    bool Cutout, float Cutoff, int NormalTexture, int MetalTexture,
    float[] EmissiveColor, int EmissiveTexture, bool Glass)
{
    /// <summary>Whether it glows: an emissive colour of three zeros is off.</summary>
    public bool Emissive => EmissiveColor[0] > 0 || EmissiveColor[1] > 0 || EmissiveColor[2] > 0;
}
