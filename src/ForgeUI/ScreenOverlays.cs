using System;
using UnityEngine;

namespace ForgeUI;

/// <summary>Screen-space helpers: textures built in code, quads oriented along shards, full-screen pieces.</summary>
internal static class ScreenOverlays
{
    /// <summary>A texture authored per pixel, with no edges you did not ask for; opaque where <paramref name="alpha"/> says 1.</summary>
    internal static Texture2D Texture(string name, int width, int height, Func<int, int, float> alpha) =>
        NativeUi.BuildTexture(name, Math.Max(2, width), Math.Max(2, height), alpha);

    /// <summary>Loads a picture, and averages it <paramref name="shrink"/> by <paramref name="shrink"/> to keep.</summary>
    /// <param name="path">The picture's file.</param>
    /// <param name="shrink">How many pixels average into one.</param>
    /// <returns>The picture, or <c>null</c> when the file is gone or cannot be read.</returns>
    internal static Picture? LoadPicture(string path, int shrink = 1)
    {
        if (!System.IO.File.Exists(path))
        {
            Plugin.Error("ui-picture-missing", "Picture " + path + " is missing.");
            return null;
        }

        try
        {
            var whole = ForgeCore.Images.Decode(System.IO.File.ReadAllBytes(path), out var error, false, true, false, 8192, 0, 0, false, false);
            if (whole is null)
                throw new System.IO.InvalidDataException(error);
            whole.name = "ForgeUI.Decode." + System.IO.Path.GetFileName(path);
            whole.hideFlags = HideFlags.HideAndDontSave;
            // A shrink of 0 or less keeps the full size.
            shrink = Math.Max(1, shrink);
            int sw = whole.width, sh = whole.height;
            // Remainders are dropped: 1000 wide with shrink 3 gives 333, and the last source
            // column is unused. Only a side smaller than shrink clamps to 1.
            int w = Math.Max(1, sw / shrink), h = Math.Max(1, sh / shrink);
            // A Unity array of structs cannot be subscripted in managed code: convert it first.
            var src = ForgeCore.Il2CppArrays.ToManaged(whole.GetPixels32());
            // The source texture is no longer needed once its pixels are copied.
            UnityEngine.Object.Destroy(whole);
            var pixels = new Color32[w * h];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int tr = 0, tg = 0, tb = 0, ta = 0, count = 0;
                    for (int dy = 0; dy < shrink; dy++)
                    {
                        for (int dx = 0; dx < shrink; dx++)
                        {
                            int sx = x * shrink + dx, sy = y * shrink + dy;
                            // Reached only when a side was clamped to 1, so a block can hang past
                            // the picture.
                            if (sx >= sw || sy >= sh)
                                continue;
                            var p = src[sy * sw + sx];
                            tr += p.r; tg += p.g; tb += p.b; ta += p.a;
                            count++;
                        }
                    }

                    // A guard; each block has at least one pixel in range.
                    count = Math.Max(1, count);
                    // Integer division rounds each average down.
                    pixels[y * w + x] = new Color32((byte)(tr / count), (byte)(tg / count), (byte)(tb / count), (byte)(ta / count));
                }
            }

            return new Picture { Pixels = pixels, Width = w, Height = h };
        }
        catch (Exception e)
        {
            Plugin.Error("ui-picture-could-not-be-loaded", "Picture " + path + " could not be loaded: " + e);
            return null;
        }
    }

    /// <summary>
    /// Builds the texture a picture is drawn through; <paramref name="mask"/> gives the share of each
    /// point's own opacity that is kept, from 0 to 1.
    /// </summary>
    internal static Texture2D MaskedPicture(string name, Picture picture, Func<float, float, float> mask)
    {
        int w = picture.Width, h = picture.Height;
        var pixels = new Color32[w * h];
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                Color32 p = picture.Pixels[y * w + x];
                // The mask is read at each pixel's centre: x = 0 of w = 4 is 0.125. Only alpha is
                // scaled; the colour channels stay as they were.
                p.a = (byte)(p.a * Ease.Clamp01(mask((x + 0.5f) / w, (y + 0.5f) / h)));
                pixels[y * w + x] = p;
            }
        }

        var texture = new Texture2D(w, h, UnityEngine.TextureFormat.RGBA32, false);
        texture.name = name;
        texture.hideFlags = HideFlags.HideAndDontSave;
        ForgeCore.Il2CppArrays.Upload(texture, pixels);
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Bilinear;
        // No mipmaps, and the CPU copy is dropped, so the texture cannot be read or rewritten
        // afterwards.
        texture.Apply(false, true);
        return texture;
    }

    /// <summary>A material that shows a texture's own picture on the screen; its colour is only how much of it there is.</summary>
    internal static Material Material(Texture texture, int queue)
    {
        // White with alpha 0, so the texture shows in its own colours and stays invisible until a
        // caller raises alpha.
        var material = ScreenLayer.Material(ForgeVisual.Shaders.Find("Sprites/Default") ?? throw new InvalidOperationException("the game has no Sprites/Default shader"), new Color(1, 1, 1, 0), queue);
        material.mainTexture = texture;
        return material;
    }

    /// <summary>
    /// A strip <paramref name="px"/> pixels wide, centred on the segment between two points and turned to
    /// lie along it.
    /// </summary>
    internal static void Strip(Transform t, float u0, float v0, float u1, float v1, float px)
    {
        var a = ScreenLayer.At(u0, v0);
        var b = ScreenLayer.At(u1, v1);
        var along = b - a;
        t.localPosition = (a + b) * 0.5f + new Vector3(0f, 0f, 1f);
        t.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(along.y, along.x) * Mathf.Rad2Deg);
        t.localScale = new Vector3(along.magnitude + px / ScreenLayer.Height, px / ScreenLayer.Height, 1f);
    }

    /// <summary>Sets a colour only when it is not already that colour, so the material is not reuploaded for nothing.</summary>
    internal static void SetColour(Material material, Color colour, ref Color shown)
    {
        // Unity compares colours approximately, so very small changes are skipped too.
        if (shown == colour)
            return;
        shown = colour;
        material.color = colour;
    }

    /// <summary>Sets an object's visibility only when it is not already at that visibility, so nothing changes that is not moving.</summary>
    internal static void Active(GameObject go, bool on)
    {
        if (go != null && go.activeSelf != on)
            go.SetActive(on);
    }

    internal static void Destroy(UnityEngine.Object o)
    {
        if (o != null && !o.WasCollected)
            UnityEngine.Object.Destroy(o);
    }

    /// <summary>A decoded picture, 32 bits to a pixel, row by row as Unity's own images are.</summary>
    internal sealed class Picture
    {
        /// <summary>
        /// Row-major, bottom row first, as GetPixels32 returns them.
        /// </summary>
        internal Color32[] Pixels = Array.Empty<Color32>();

        internal int Width;

        internal int Height;
    }
}
