using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Object = UnityEngine.Object;

namespace ForgeCore;

/// <summary>
/// A queued unit of work, one of three kinds: a picture (PNG or JPEG bytes), raw texels (Raw) or a
/// continuation (Step). The done callback gets the texture, or null along with the failure text.
/// </summary>
public sealed class ImageJob
{
    internal readonly byte[] Image;
    internal readonly bool Linear;
    internal readonly bool MipChain;
    internal readonly bool NormalMap;
    internal readonly bool Compress;
    internal readonly int MaxSide;
    internal Texture2D Texture;
    internal bool Raw;
    /// A continuation that runs on the queue instead of uploading a picture.
    internal System.Action Step;
    internal int Offset;
    internal int Width, Height;
    internal TextureFormat Format;
    /// The pixel work, moved off the main thread the moment the job has the bytes it needs.
    internal Task<byte[]> Pixels;
    internal int PixelWidth, PixelHeight;
    private readonly System.Action<Texture2D, string> _done;

    internal ImageJob(byte[] image, System.Action<Texture2D, string> done, bool linear,
        bool mipChain, int maxSide, bool normalMap, bool compress)
    {
        Image = image; _done = done; Linear = linear; MipChain = mipChain; MaxSide = maxSide;
        NormalMap = normalMap; Compress = compress;
    }

    /// Throw the work away, uploaded or not.
    public bool Cancelled { get; private set; }

    /// Done means delivered — uploaded or failed.
    public bool Done { get; private set; }

    public void Cancel()
    {
        // Cancelling after delivery does nothing. A cancelled job is dropped when it reaches the
        // head of the queue and its done callback is never called.
        if (!Done) Cancelled = true;
    }

    internal void Finish(string failure)
    {
        Done = true;
        // The texture is cleared before the callback, so ownership passes to the callback and the
        // queue never destroys a delivered texture.
        var texture = Texture; Texture = null;
        _done(texture, failure);
    }
}

/// Picture uploads, run a frame's worth at a time.
public static class Images
{
    /// <summary>
    /// The budget is checked only after each job, so one job can run past it. A non-empty queue
    /// always gets at least one job per frame.
    /// </summary>
    public const double FrameBudgetMs = 4;

    private static readonly Queue<ImageJob> Jobs = new();
    private static readonly Stopwatch Watch = new();
    private static bool _pumping;

    public static ImageJob Queue(byte[] image, System.Action<Texture2D, string> done,
        bool linear = false, bool mipChain = false, int maxSide = 8192,
        bool normalMap = false, bool compress = false)
        => Enqueue(new ImageJob(image, done, linear, mipChain, maxSide, normalMap, compress));

    /// Raw texels in the given format, uploaded as they are.
    public static ImageJob QueueRaw(byte[] data, int offset, int width, int height,
        TextureFormat format, bool mipChain, bool linear, System.Action<Texture2D, string> done)
        => Enqueue(new ImageJob(data, done, linear, mipChain, 0, false, false)
        {
            Raw = true, Offset = offset, Width = width, Height = height, Format = format,
        });

    /// A continuation on the same queue, so it runs behind everything queued before it and the
    /// frame budget holds a chain of dependent steps just as it holds independent textures.
    public static ImageJob QueueStep(System.Action step, System.Action<string> done)
        => Enqueue(new ImageJob(System.Array.Empty<byte>(),
            (_, failure) => done(failure), false, false, 0, false, false)
            { Step = step });

    private static ImageJob Enqueue(ImageJob job)
    {
        // Picture jobs start decoding on the pool as soon as they are queued, so the decoding
        // overlaps earlier jobs' turns. Raw and step jobs have no pixel work.
        if (!job.Raw && job.Step == null)
            job.Pixels = Task.Run(() => Pixels(job));
        Jobs.Enqueue(job);
        // The update hook is registered once and stays registered. Pump returns at once when the
        // queue is empty.
        if (!_pumping)
        {
            _pumping = true;
            Frame.OnUpdate("EvtaNix.ForgeCore", Pump);
        }
        return job;
    }

    /// Runs once per frame: works through the queue until it empties or the frame budget is
    /// spent.
    private static void Pump()
    {
        if (Jobs.Count == 0) return;
        Watch.Restart();
        do
        {
            var job = Jobs.Peek();
            // A compressing job can already hold an uploaded texture here, so that texture is
            // destroyed with it.
            if (job.Cancelled)
            {
                Jobs.Dequeue();
                if (job.Texture != null) Object.Destroy(job.Texture);
                continue;
            }
            if (job.Raw)
            {
                Jobs.Dequeue();
                job.Texture = Upload(job, out var failure);
                job.Finish(failure);
                continue;
            }
            if (job.Step != null)
            {
                Jobs.Dequeue();
                var failure = "";
                try { job.Step(); }
                catch (System.Exception e) { failure = e.ToString(); }
                job.Finish(failure);
                continue;
            }
            if (job.Texture == null)
            {
                // The queue waits on its head job's decode, so later jobs, raw and step jobs
                // included, are never delivered ahead of it.
                if (!job.Pixels.IsCompleted) break;
                var failure = "";
                // A null result means the pool decode gave up, so the game's decoder takes over on
                // the main thread. That path also rejects JPEGs and oversized pictures with a
                // reason.
                job.Texture = job.Pixels.Result != null
                    ? Upload(job.Pixels.Result, job.PixelWidth, job.PixelHeight,
                        job.Linear || job.NormalMap, job.MipChain, job.Compress)
                    : Read(job.Image, out failure, job.Linear, false, job.MipChain,
                        job.MaxSide, 0, 0, normalMap: job.NormalMap, compress: job.Compress);
                if (job.Texture == null)
                {
                    Jobs.Dequeue();
                    job.Finish(failure);
                    continue;
                }
                // Compression waits for the job's next turn, so it doesn't share a turn with
                // the upload.
                if (job.Compress) continue;
            }
            Jobs.Dequeue();
            // Queued jobs are never readable, so normal-map and compressed textures lose their CPU
            // copy here.
            Finish(job.Texture, false, job.NormalMap, job.Compress);
            job.Finish("");
        }
        while (Jobs.Count > 0 && Watch.Elapsed.TotalMilliseconds < FrameBudgetMs);
    }

    /// <summary>
    /// Synchronous, on the caller's thread, and outside the queue and its budget.
    /// </summary>
    internal static Texture2D Decode(byte[] image, out string failure, bool linear = false,
        bool readable = false, bool mipChain = false, int maxSide = 8192,
        int width = 0, int height = 0, bool normalMap = false, bool compress = false)
    {
        var texture = Read(image, out failure, linear, readable, mipChain, maxSide, width, height,
            normalMap, compress);
        if (texture != null) Finish(texture, readable, normalMap, compress);
        return texture;
    }

    /// Reads the picture: checks its size, decodes it with the game's loader into an RGBA32
    /// texture, and repacks normal maps into a second texture.
    private static Texture2D Read(byte[] image, out string failure, bool linear, bool readable,
        bool mipChain, int maxSide, int width, int height, bool normalMap, bool compress)
    {
        failure = "";
        // The size comes from the header, so an oversized picture is refused before any texture is
        // allocated.
        if (!Png.TrySize(image, out var w, out var h) && !Png.TryJpegSize(image, out w, out h))
        { failure = "the file is not a PNG or JPEG"; return null; }
        if (w > maxSide || h > maxSide)
        { failure = "the picture is larger than " + maxSide + " pixels on a side"; return null; }
        // A width of 0 means no size is required. The height is checked only when a width is
        // given.
        if (width != 0 && (w != width || h != height))
        { failure = "the picture is not " + width + " x " + height; return null; }

        // Keep the pixels readable only where something later needs them: a readable texture,
        // the normal-map repack, or compression.
        var readback = readable || normalMap || compress;
        // A 2 x 2 placeholder that LoadImage resizes. Normal maps skip mips here because the
        // repacked texture builds its own. They are linear because they hold vectors, not colours.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain && !normalMap,
            linear || normalMap);
        // LoadImage takes PNG and JPEG alike.
        var bytes = new Il2CppStructArray<byte>(image);
        bool ok;
        // The third argument marks the texture non-readable. Only a texture that needs no later
        // pixel access gives up its CPU copy at decode time.
        try { ok = ImageConversion.LoadImage(texture, bytes, !readback); }
        catch (System.Exception e)
        { failure = "the game could not decode the picture: " + e; Object.Destroy(texture); return null; }
        // Keeps the native copy of the bytes alive until the decode has returned.
        finally { System.GC.KeepAlive(bytes); }
        if (!ok) { failure = "the game could not decode the picture"; Object.Destroy(texture); return null; }
        if (!normalMap) return texture;

        // Normal-map repack: X moves to alpha, Y stays in green, red and blue go to full.
        var pixels = texture.GetPixels32();
        for (var i = 0; i < pixels.Length; i++)
        {
            var c = pixels[i];
            // For example, (200, 100, 30, 255) becomes (255, 100, 255, 200).
            pixels[i] = new Color32(255, c.g, 255, c.r);
        }
        var normal = new Texture2D(texture.width, texture.height, TextureFormat.RGBA32, mipChain, true);
        normal.SetPixels32(pixels);
        // The texture stays readable here. Finish drops the CPU copy afterwards unless the caller
        // asked for a readable texture.
        normal.Apply(mipChain, false);
        Object.Destroy(texture);
        return normal;
    }

    /// Uploads a raw job's texels as they are.
    private static Texture2D Upload(ImageJob job, out string failure)
        => UploadRaw(job.Image, job.Offset, job.Width, job.Height, job.Format, job.MipChain,
            job.Linear, out failure);

    /// Uploads RGBA that the pool decoded, bottom row first and followed by its mip chain when
    /// mipChain is set.
    private static Texture2D Upload(byte[] rgba, int width, int height, bool linear, bool mipChain,
        bool compress)
    {
        var texture = new Texture2D(width, height, TextureFormat.RGBA32, mipChain, linear);
        var bytes = new Il2CppStructArray<byte>(rgba);
        try { texture.LoadRawTextureData(bytes); }
        finally { System.GC.KeepAlive(bytes); }
        // The mips are already in the bytes, so they are not rebuilt. Only compression needs the
        // CPU copy afterwards.
        texture.Apply(false, !compress);
        return texture;
    }

    /// <summary>
    /// Raw texels in the given format, from offset on, uploaded as they are with their own mip
    /// chain. Null, with the failure, when the game refuses them.
    /// </summary>
    internal static Texture2D UploadRaw(byte[] data, int offset, int width, int height,
        TextureFormat format, bool mipChain, bool linear, out string failure)
    {
        failure = "";
        var texture = new Texture2D(width, height, format, mipChain, linear);
        var bytes = new Il2CppStructArray<byte>(data[offset..]);
        try { texture.LoadRawTextureData(bytes); }
        catch (System.Exception e)
        { failure = "the game could not upload the texels: " + e; Object.Destroy(texture); return null; }
        finally { System.GC.KeepAlive(bytes); }
        // Nothing reads raw texels back, so the CPU copy goes.
        texture.Apply(false, true);
        return texture;
    }

    /// Compresses where the size allows it and drops the CPU copy nobody asked to keep.
    private static void Finish(Texture2D texture, bool readable, bool normalMap, bool compress)
    {
        // Block compression works on 4 x 4 tiles. For example, 1024 x 512 is compressed, while
        // 1022 x 512 is left as RGBA32.
        if (compress && texture.width % 4 == 0 && texture.height % 4 == 0)
            texture.Compress(true);
        // The mips are not rebuilt, and the texture is made non-readable, freeing its CPU copy.
        if ((normalMap || compress) && !readable && texture.isReadable)
            texture.Apply(false, true);
    }

    /// Decodes on a pool thread: flips the rows bottom-up and builds the mip chain with a box
    /// filter. Null sends the job back to the game's own decoder.
    private static byte[] Pixels(ImageJob job)
    {
        try
        {
            if (!Png.TryDecode(job.Image, job.MaxSide, out var w, out var h, out var loaded))
                return null;
            // The bytes are RGBA, so i is red, i + 2 blue and i + 3 alpha.
            if (job.NormalMap)
                // The same repack as in Read: X to alpha, red and blue full.
                for (var i = 0; i < loaded.Length; i += 4)
                {
                    var x = loaded[i];
                    loaded[i] = 255; loaded[i + 2] = 255; loaded[i + 3] = x;
                }
            // The byte total of every level, kept in a long. For a 4 x 2 picture with mips, 32 + 8
            // + 4 = 44 bytes; without mips, 32.
            long cost = 0;
            var mw = w;
            var mh = h;
            while (true)
            {
                cost += (long)mw * mh * 4;
                if (!job.MipChain || (mw == 1 && mh == 1)) break;
                mw = System.Math.Max(1, mw / 2);
                mh = System.Math.Max(1, mh / 2);
            }
            var pixels = new byte[cost];
            // Destination row y takes source row h - 1 - y, because Unity stores the bottom row
            // first.
            for (var y = 0; y < h; y++)
                System.Buffer.BlockCopy(loaded, (h - 1 - y) * w * 4, pixels, y * w * 4, w * 4);
            var pw = w; var ph = h; var offset = 0;
            while (job.MipChain && (pw > 1 || ph > 1))
            {
                var nw = System.Math.Max(1, pw / 2);
                var nh = System.Math.Max(1, ph / 2);
                // Each level sits directly after the one before it in the same buffer.
                var next = offset + pw * ph * 4;
                for (var y = 0; y < nh; y++)
                for (var x = 0; x < nw; x++)
                {
                    // Clamping handles odd and 1-wide levels. On a width of 3, output column 1
                    // reads column 2 twice.
                    var x0 = System.Math.Min(x * 2, pw - 1);
                    var x1 = System.Math.Min(x * 2 + 1, pw - 1);
                    var y0 = System.Math.Min(y * 2, ph - 1);
                    var y1 = System.Math.Min(y * 2 + 1, ph - 1);
                    // Adding 2 rounds to the nearest value. For example, 10 + 11 + 11 + 11 = 43,
                    // and 45 / 4 = 11.
                    for (var c = 0; c < 4; c++)
                        pixels[next + (y * nw + x) * 4 + c] = (byte)((
                            pixels[offset + (y0 * pw + x0) * 4 + c]
                            + pixels[offset + (y0 * pw + x1) * 4 + c]
                            + pixels[offset + (y1 * pw + x0) * 4 + c]
                            + pixels[offset + (y1 * pw + x1) * 4 + c] + 2) / 4);
                }
                (pw, ph, offset) = (nw, nh, next);
            }
            // Set before returning. Pump reads these only after the task has completed.
            job.PixelWidth = w; job.PixelHeight = h;
            return pixels;
        }
        catch (System.Exception) { return null; }
    }
}
