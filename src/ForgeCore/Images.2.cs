using System;
using UnityEngine;

namespace ForgeCore;

/// <summary>
/// Decodes PNG bytes into a texture through the game's own image decoder.
/// </summary>
public static class Images
{
    /// <summary>
    /// Decodes PNG bytes into a texture, or null with failure saying why.
    /// </summary>
    public static Texture2D Decode(byte[] png, out string failure, bool linear = false,
        bool readable = false, bool mipChain = false, int maxSide = 8192, int width = 0, int height = 0)
    {
        failure = "";
        if (!Png.TrySize(png, out var w, out var h))
        {
            failure = "the file is not a PNG";
            return null;
        }
        // The size is read from the PNG header, so an oversized picture is refused before any
        // decoding.
        if (w > maxSide || h > maxSide)
        {
            failure = "the picture is larger than " + maxSide + " pixels on a side";
            return null;
        }
        // an exact size is checked before decoding
        if (width != 0 && (w != width || h != height))
        {
            failure = "the picture is not " + width + " x " + height;
            return null;
        }
        // LoadImage decodes to a format of its own choosing and ignores what
        // the texture asked for, so the mip setting must ride in the constructor
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain, linear);
        // markNonReadable maps straight onto the readable option.
        var bytes = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<byte>(png);
        try
        {
            // LoadImage's third argument is markNonReadable, hence the negation of readable.
            if (ImageConversion.LoadImage(texture, bytes, !readable))
            {
                return texture;
            }
            failure = "the game could not decode the picture";
        }
        catch (Exception fail)
        {
            failure = "the game could not decode the picture: " + fail;
        }
        finally
        {
            // the copy must outlive every read of the native texture, including exception paths
            GC.KeepAlive(bytes);
        }
        // The texture is destroyed on every failure path, so the caller gets either a decoded
        // texture or null, never a half-made one.
        UnityEngine.Object.Destroy(texture);
        return null;
    }
}
