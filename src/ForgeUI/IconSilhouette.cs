/*
 * Makes standalone sprite copies of icons that live inside atlas textures, in two looks: a HUD
 * look recolored to bright grey and a menu look that keeps the colors, both trimmed to the bounds
 * of their visible art. Each look caches one copy per source sprite, keyed by the source's
 * pointer, and owns that copy and its texture. A lookup returns the cached copy while its source
 * is still alive at that address, and otherwise builds a new one. Sprites whose source was
 * destroyed are freed by Sweep, which also runs on every cache miss.
 */
using ForgeCore;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace ForgeUI;

internal static class IconSilhouette
{
    // HUD plates are dark and small; give every cue a solid brightness floor.
    private const float HudFloor = 0.6f;

    internal static Sprite? Of(Sprite source) => Get(source, Hud);

    internal static Sprite? Trimmed(Sprite source) => Get(source, Menu);

    private static Sprite? Get(Sprite source, Look look)
    {
        if (look.Made.TryGetValue(source.Pointer, out var made))
        {
            // The address may now belong to a different sprite than the one this copy was made
            // from, so the entry's source is compared before reuse.
            if (made.Source != null && made.Source.Pointer == source.Pointer) return made.Copy;
            Free(made.Copy);
        }

        Sweep(look);
        Sprite? copy;
        try
        {
            copy = Build(source, look);
        }
        catch (Exception exception)
        {
            Plugin.Error("ui-icon-could-not-be-copied", $"Icon '{source.name}' could not be copied ({look.Name}) and is not drawn: {exception}");
            copy = null;
        }
        // A failed build is stored as null, so the same live source returns null on later calls
        // without being rebuilt or logged again.
        look.Made[source.Pointer] = (source, copy);
        return copy;
    }

    // Copies whose source is gone are freed along with their entries.
    internal static void Sweep()
    {
        Sweep(Hud);
        Sweep(Menu);
    }

    private static void Sweep(Look look)
    {
        List<nint>? retired = null;
        foreach (var (pointer, (source, _)) in look.Made)
            if (source == null) (retired ??= []).Add(pointer);
        if (retired is null) return;

        foreach (var pointer in retired)
        {
            Free(look.Made[pointer].Copy);
            look.Made.Remove(pointer);
        }
    }

    private static void Free(Sprite? copy)
    {
        if (copy == null) return;
        UnityEngine.Object.Destroy(copy.texture);
        UnityEngine.Object.Destroy(copy);
    }

    private static int Light(Color32 pixel) => Math.Max(pixel.r, Math.Max(pixel.g, pixel.b));

    private static Sprite? Build(Sprite source, Look look)
    {
        var rect = source.textureRect;
        int left = (int)rect.x, bottom = (int)rect.y;
        // Max(1, …) keeps a zero-sized rect from producing an empty render texture.
        int width = Math.Max(1, (int)RectReads.Width(rect)), height = Math.Max(1, (int)RectReads.Height(rect));

        var original = source.texture;
        var area = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32,
                                               look.White ? RenderTextureReadWrite.Linear : RenderTextureReadWrite.sRGB);
        var previous = RenderTexture.active;
        Texture2D bordered;
        try
        {
            // Icons live inside atlases; copy the window out.
            float atlasWidth = original.width, atlasHeight = original.height;
            // The scale and offset are fractions of the atlas: a 64-pixel icon at x = 256 in a
            // 1024-wide atlas gives scale 0.0625 and offset 0.25.
            Graphics.Blit(original, area, new Vector2(width / atlasWidth, height / atlasHeight),
                                          new Vector2(left / atlasWidth, bottom / atlasHeight));

            RenderTexture.active = area;
            bordered = new Texture2D(width, height, TextureFormat.RGBA32, false)
            {
                name = "ForgeUI " + look.Name + " " + source.name,
                hideFlags = HideFlags.HideAndDontSave,
            };
            bordered.ReadPixels(new Rect(0, 0, width, height), 0, 0, false);
        }
        finally
        {
            // The finally block restores the previously active target even when the copy fails, so
            // other rendering is not left drawing into a released texture.
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(area);
        }

        var pixels = Il2CppArrays.ToManaged(bordered.GetPixels32());

        // Every pixel with more than a trace of alpha is art; the bounds of
        // that art and its brightest light are measured together.
        int maxLight = 1;
        // If no pixel is opaque enough, maxX stays below minX and the full rect is used at the
        // trim step; maxLight starts at 1 so the later division never divides by zero.
        int minX = width, minY = height, maxX = -1, maxY = -1;
        for (int i = 0; i < pixels.Length; i++)
        {
            var pixel = pixels[i];
            if (pixel.a <= 8) continue;

            maxLight = Math.Max(maxLight, Light(pixel));
            // The pixels are in rows of width, so with width 10, i = 23 gives x 3, y 2.
            int x = i % width, y = i / width;
            minX = Math.Min(minX, x); maxX = Math.Max(maxX, x);
            minY = Math.Min(minY, y); maxY = Math.Max(maxY, y);
        }

        // Rescaling the light keeps each pixel's alpha, so the bounds hold.
        if (look.White)
        {
            for (int i = 0; i < pixels.Length; i++)
            {
                var pixel = pixels[i];
                // The brightest art maps to 255 and black maps to 153; with maxLight 200, a light
                // of 100 gives 0.6 + 0.4 × 0.5 = 0.8, which becomes 204.
                byte light = (byte)Math.Round(255f * (HudFloor + (1f - HudFloor) * Math.Clamp(Light(pixel) / (float)maxLight, 0f, 1f)));
                pixels[i] = new Color32(light, light, light, pixel.a);
            }
            Il2CppArrays.Upload(bordered, pixels);
        }
        // After this call the texture's pixels can no longer be read back on the CPU.
        bordered.Apply(updateMipmaps: false, makeNoLongerReadable: true);

        var trimmed = look.Trim && maxX >= minX
            ? new Rect(minX, minY, maxX - minX + 1, maxY - minY + 1)
            : new Rect(0, 0, width, height);
        var copy = Sprite.Create(bordered, trimmed, new Vector2(0.5f, 0.5f), source.pixelsPerUnit);
        copy.name = bordered.name;
        copy.hideFlags = HideFlags.HideAndDontSave;
        return copy;
    }

    private static readonly Look Hud = new(White: true, Trim: true, Name: "bright");

    private static readonly Look Menu = new(White: false, Trim: true, Name: "menu");

    // Each look owns every copy it made and that copy's texture, keyed by
    // the source's pointer. A dead source is swept on the next miss.
    private sealed record Look(bool White, bool Trim, string Name)
    {
        internal readonly Dictionary<nint, (Sprite? Source, Sprite? Copy)> Made = [];
    }
}
