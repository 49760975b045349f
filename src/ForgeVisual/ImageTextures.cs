/*
 * Turns image bytes into textures and caches them per slot, where a slot is the key plus a suffix
 * for normal-map or linear use. TryGet decodes or uploads at once on a miss, while Prepare queues
 * the same work and its completion callback clears the queued entry before handing the result on.
 * Both paths end in Adopt, which checks the size, records failures, sets sampling and stores the
 * texture, so they fill one cache. DDS input is read as block-compressed data and must match the
 * requested size before upload. Dispose cancels queued jobs and destroys cached textures.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using ForgeCore;
using UnityEngine;

namespace ForgeVisual;

// Keyed caching of image-backed textures. Decoded or uploaded textures and failures are both remembered per
// slot, and queued decodes are cancelled on dispose.
public sealed class ImageTextures : IDisposable
{
    private readonly bool _surface;
    private readonly bool _keep;
    private readonly Dictionary<string, Texture2D> _textures = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _failures = new(StringComparer.Ordinal);
    private readonly Dictionary<string, ImageJob> _queued = new(StringComparer.Ordinal);

    public ImageTextures(bool surface = false, bool keep = false)
    {
        _surface = surface;
        _keep = keep;
    }

    // Slot keys are deliberately separate: the same image can be colour in one use and data in another.
    public bool TryGet(string key, byte[] png, int width, int height, out Texture2D texture,
                       out string code, out Exception error, bool linear = false, bool normalMap = false)
    {
        code = "";
        error = null;
        // Normal map wins over linear: key "a" with both flags set gives slot "a|normal", and with
        // neither it is just "a".
        var slot = normalMap ? key + "|normal" : linear ? key + "|linear" : key;
        // Failures are checked first, so a failed slot keeps returning false with its stored code
        // and never retries; error stays null on this path.
        if (_failures.TryGetValue(slot, out var failure)) { texture = null; code = failure; return false; }
        if (_textures.TryGetValue(slot, out texture)) return true;
        string decoderFailure;
        if (Dds.IsDds(png))
        {
            // When Packed rejects the DDS, texture stays null and its failure text is passed to
            // Adopt, which records the slot as failed.
            var dds = Packed(png, width, height, linear, normalMap, out decoderFailure);
            texture = dds == null ? null
                : Images.UploadRaw(png, Dds.HeaderSize, width, height, Format(dds), true, !dds.Srgb, out decoderFailure);
        }
        else
        {
            // The larger requested side is passed as the size limit, so a 1024 x 512 request
            // allows sides up to 1024.
            texture = Images.Decode(png, out decoderFailure, linear,
                                    _surface, _surface, Math.Max(width, height), width, height, normalMap);
        }
        // Adopt may hand back a texture already cached for this slot and destroy the new one, or
        // return null after recording a failure.
        texture = Adopt(slot, texture, decoderFailure, width, height, out code, out error);
        return texture != null;
    }

    // Starts the same decode a miss in TryGet would pay inside a frame. Returns true once the slot
    // is final (cached or failed), so a caller refreshes only when something it can hand out has changed.
    public bool Prepare(string key, byte[] png, int width, int height, bool linear = false, bool normalMap = false)
    {
        var slot = normalMap ? key + "|normal" : linear ? key + "|linear" : key;
        // True means final: either a texture or a recorded failure exists, and nothing more will
        // happen for this slot.
        if (_textures.ContainsKey(slot) || _failures.ContainsKey(slot)) return true;
        // A slot already queued is not queued twice; the caller keeps getting false until the
        // callback runs.
        if (_queued.ContainsKey(slot)) return false;
        if (!Dds.IsDds(png))
        {
            _queued[slot] = Images.Queue(png, (texture, failure) =>
            {
                // The queued entry is removed before adopting, so once the result is cached or
                // failed the slot is no longer counted as pending.
                _queued.Remove(slot);
                Adopt(slot, texture, failure, width, height, out _, out _);
            }, linear, _surface, Math.Max(width, height), normalMap);
        }
        else
        {
            var dds = Packed(png, width, height, linear, normalMap, out var packFailure);
            // A DDS that cannot be read or has the wrong size fails at once, making the slot
            // final, so true is returned.
            if (dds == null) { Adopt(slot, null, packFailure, width, height, out _, out _); return true; }
            _queued[slot] = Images.QueueRaw(png, Dds.HeaderSize, width, height, Format(dds), true, !dds.Srgb,
                (texture, failure) =>
                {
                    _queued.Remove(slot);
                    Adopt(slot, texture, failure, width, height, out _, out _);
                });
        }
        return false;
    }

    private static Dds Packed(byte[] file, int width, int height, bool linear, bool normalMap, out string failure)
    {
        var dds = Dds.TryRead(file, linear || normalMap, normalMap, out failure);
        // Example: a 512 x 256 DDS asked for as 512 x 512 yields the message "the DDS is 512 x
        // 256, not 512 x 512" and null.
        if (dds != null && (dds.Width != width || dds.Height != height))
        {
            failure = "the DDS is " + dds.Width + " x " + dds.Height + ", not " + width + " x " + height;
            return null;
        }
        return dds;
    }

    /// <summary>
    /// DXT5 is chosen when the DDS has alpha, DXT1 otherwise.
    /// </summary>
    private static TextureFormat Format(Dds dds) => dds.Alpha ? TextureFormat.DXT5 : TextureFormat.DXT1;

    private Texture2D Adopt(string slot, Texture2D texture, string failure, int width, int height,
                            out string code, out Exception error)
    {
        code = "";
        error = null;
        // An existing entry wins, which settles a synchronous TryGet and a queued decode landing
        // on the same slot; the newcomer is destroyed unless it is that same object.
        if (_textures.TryGetValue(slot, out var existing))
        {
            if (texture != null && texture != existing) UnityEngine.Object.Destroy(texture);
            return existing;
        }
        // A texture of the wrong size counts as a failure like a missing one, and the stored code
        // is what later TryGet calls return.
        if (texture == null || texture.width != width || texture.height != height)
        {
            if (texture != null) UnityEngine.Object.Destroy(texture);
            _failures[slot] = code = "image-decode-failed";
            if (failure.Length != 0) error = new InvalidOperationException(failure);
            return null;
        }
        texture.name = "Forge image " + slot;
        texture.filterMode = _surface ? FilterMode.Trilinear : FilterMode.Bilinear;
        texture.wrapMode = _surface ? TextureWrapMode.Repeat : TextureWrapMode.Clamp;
        // Surface textures still readable get their mipmaps rebuilt and their CPU copy released.
        if (_surface && texture.isReadable) texture.Apply(updateMipmaps: true, makeNoLongerReadable: true);
        if (_keep) Assets.Keep(texture);
        _textures.Add(slot, texture);
        return texture;
    }

    public static Texture2D Decode(byte[] image, out string failure, bool linear = false, bool normalMap = false,
                                   bool mipChain = false, bool compress = false, int maxSide = 8192)
        => Images.Decode(image, out failure, linear, false, mipChain, maxSide, normalMap: normalMap,
                         compress: compress);

    public void Dispose()
    {
        // Queued jobs are cancelled before cached textures are destroyed, and failures are cleared
        // too, so the object starts empty.
        foreach (var job in _queued.Values) job.Cancel();
        _queued.Clear();
        foreach (var texture in _textures.Values)
            if (texture != null) UnityEngine.Object.Destroy(texture);
        _textures.Clear();
        _failures.Clear();
    }
}
