using UnityEngine;

namespace ForgeVisual;

/// Small solid-colour textures, made once and made again if the engine has collected them.
public static class SolidTextures
{
    /// Fully transparent black.
    public static Texture2D Black => _black != null && !_black.WasCollected ? _black :
        _black = Make("ForgeCore black", new Color(0f, 0f, 0f, 0f));

    /// <summary>
    /// WasCollected means the native texture is gone even though the wrapper remains, so a new one
    /// is made.
    /// </summary>
    public static Texture2D White => _white != null && !_white.WasCollected ? _white :
            _white = Make("ForgeCore white", Color.white);

    private static Texture2D Make(string name, Color colour)
    {
        // Four by four texels, all of the one colour, uploaded and then no longer readable.
        var texture = new Texture2D(4, 4, TextureFormat.RGBA32, false);
        texture.name = name;
        // HideAndDontSave keeps the texture through scene loads and unused-asset unloads.
        texture.hideFlags = HideFlags.HideAndDontSave;
        for (var y = 0; y < 4; y++)
        {
            for (var x = 0; x < 4; x++)
            {
                texture.SetPixel(x, y, colour);
            }
        }
        // No mipmaps. The CPU copy is freed, so SetPixel on this texture no longer works.
        texture.Apply(false, true);
        return texture;
    }

    private static Texture2D? _black;
    private static Texture2D? _white;
}
