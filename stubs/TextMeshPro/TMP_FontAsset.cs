// Stand-in for TextMesh Pro's TMP_FontAsset, written from ForgeCore's callers: a dynamic asset made from a font, with
// its atlas texture, material, face metrics and fallbacks. Nothing is rasterised; a dynamic asset can add any
// character, so every character is there.
using UnityEngine;
using UnityEngine.TextCore;
using UnityEngine.TextCore.LowLevel;

namespace TMPro;

public class TMP_FontAsset : UnityEngine.Object
{
    public TMP_FontAsset(nint pointer) : base(pointer)
    {
    }

    public TMP_FontAsset() : base(0)
    {
    }

    public Material material { get; set; }

    public Texture2D atlasTexture { get; private set; }

    public FaceInfo faceInfo { get; set; }

    public Il2CppSystem.Collections.Generic.List<TMP_FontAsset> fallbackFontAssetTable { get; set; }

    public static TMP_FontAsset CreateFontAsset(Font font, int samplingPointSize, int atlasPadding, GlyphRenderMode renderMode,
        int atlasWidth, int atlasHeight, AtlasPopulationMode atlasPopulationMode, bool enableMultiAtlasSupport)
    {
        var atlas = new Texture2D(atlasWidth, atlasHeight, TextureFormat.RGBA32, false) { name = font.name + " Atlas" };
        var material = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = font.name + " Material" };
        material.SetTexture("_MainTex", atlas);
        return new TMP_FontAsset
        {
            name = font.name,
            atlasTexture = atlas,
            material = material,
            faceInfo = new FaceInfo { pointSize = samplingPointSize },
        };
    }

    public bool HasCharacter(char character, bool searchFallbacks) => true;
}
