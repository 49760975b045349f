using ForgeCore;
using UnityEngine;
using Xunit;

namespace ForgeCore.Tests;

// Images, asset bundles, engine calls, physics queries and the offscreen camera, through ForgeCore's own
// code over the Unity stand-in. The plug-in is started once (PluginStart).
public class EngineAssetsTests
{
    /// <summary>
    /// Two RGBA pixels in row order: opaque red, then blue at alpha 128. The decode test expects
    /// them back in the same order.
    /// </summary>
    private static readonly byte[] TwoPixels = { 255, 0, 0, 255, 0, 0, 255, 128 };

    /// <summary>
    /// xUnit builds a new instance for each test, so this runs before every test.
    /// </summary>
    public EngineAssetsTests() => PluginStart.Ensure();

    [Fact]
    public void ImagesDecodeAPngIntoATextureWithItsPixels()
    {
        // An empty failure string marks a successful decode.
        var texture = Images.Decode(UtilityTests.MakePng(2, 1, TwoPixels), out var failure, readable: true);
        Assert.Equal("", failure);
        Assert.Equal((2, 1), (texture.width, texture.height));
        var pixels = texture.GetPixels32();
        Assert.Equal((255, 0, 0, 255), (pixels[0].r, pixels[0].g, pixels[0].b, pixels[0].a));
        Assert.Equal((0, 0, 255, 128), (pixels[1].r, pixels[1].g, pixels[1].b, pixels[1].a));
    }

    [Fact]
    public async Task AQueuedDecodeReachesItsCallbackWhenFramesRun()
    {
        Texture2D got = null;
        string failure = null;
        // The callback stores the texture and the reason. Repeating the two pixels gives the four
        // a 2 x 2 image needs.
        var job = Images.Queue(UtilityTests.MakePng(2, 2, [.. TwoPixels, .. TwoPixels]), (texture, why) => (got, failure) = (texture, why), mipChain: true);
        // The pool decode is awaited first, so the next frame's turn can upload it.
        await job.Pixels;
        // Once the pixels are awaited, the callback has still not run, so failure is still null;
        // the frame at 981 sets it to "".
        Assert.Null(failure);
        // The queue runs in the update book, which CoreDriver runs once a frame.
        PluginStart.Frames(1);
        Assert.True(job.Done);
        Assert.Equal("", failure);
        Assert.Equal((2, 2), (got.width, got.height));
    }

    [Fact]
    public void LoadingOneBundleFileTwiceLoadsItOnce()
    {
        // A GUID in the name keeps the path unique. The four bytes are arbitrary; only the second
        // Load returning the same object is checked.
        var path = Path.Combine(Path.GetTempPath(), "forge-bundle-" + Guid.NewGuid().ToString("N"));
        File.WriteAllBytes(path, [1, 2, 3, 4]);
        try
        {
            var first = Assets.Load("test", path);
            Assert.NotNull(first);
            Assert.Same(first, Assets.Load("test", path));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void EmbeddedReadsAWholeResourceOfAnAssembly()
    {
        var assembly = typeof(object).Assembly;
        // This assumes the core library has at least one manifest resource.
        var name = assembly.GetManifestResourceNames()[0];
        using var stream = assembly.GetManifestResourceStream(name);
        var whole = new MemoryStream();
        stream.CopyTo(whole);
        Assert.Equal(whole.ToArray(), Assets.Embedded(assembly, name));
        // A missing resource gives no bytes.
        Assert.Empty(Assets.Embedded(assembly, "no such resource"));
    }

    [Fact]
    public void EngineCallsAgreeWithTheTransformTheyRead()
    {
        // Prepare must succeed before the other EngineCalls are used; why becomes the assertion
        // message.
        Assert.True(EngineCalls.Prepare(out var why), why);
        var parent = new GameObject("engine calls parent").transform;
        parent.position = new Vector3(1, 2, 3);
        parent.rotation = Quaternion.Euler(0, 90, 0);
        var child = new GameObject("engine calls child").transform;
        // Passing false keeps the local values as set. The quarter turn carries local (0, 0, 2) to
        // (2, 0, 0), so the child sits at (1, 2, 3) + (2, 0, 0) = (3, 2, 3).
        child.SetParent(parent, false);
        child.localPosition = new Vector3(0, 0, 2);

        Assert.True(Close(child.position, EngineCalls.Position(child.Pointer)));
        EngineCalls.SetPosition(child.Pointer, new Vector3(5, 6, 7));
        Assert.True(Close(new Vector3(5, 6, 7), child.position));
        // The parent's quarter turn about up carries local +X to world -Z.
        var matrix = EngineCalls.LocalToWorld(child.Pointer);
        Assert.True(Close(new Vector3(5, 6, 6), EngineCalls.Point(matrix, new Vector3(1, 0, 0))));
        UnityEngine.Object.Destroy(parent.gameObject);
    }

    [Fact]
    public void QueriesFindPlacedCollidersNearestFirst()
    {
        // Far from anything other tests place, on a layer of its own.
        const int layer = 29;
        var root = new GameObject("query root").transform;
        root.position = new Vector3(500, 0, 0);
        // The colliders sit at (500, 0, 8) and (500, 0, 3). A ray from (500, 0, 0) along +Z
        // reaches the near sphere's surface at 2.5 and the far one at 7.5, both within 20.
        var far = StaticColliders.Node(root, "far", layer, new Vector3(0, 0, 8), Quaternion.identity, Vector3.one);
        StaticColliders.Sphere(far, Vector3.zero, 0.5f);
        var near = StaticColliders.Node(root, "near", layer, new Vector3(0, 0, 3), Quaternion.identity, Vector3.one);
        StaticColliders.Sphere(near, Vector3.zero, 0.5f);

        // A capacity of 1 also makes the sweep grow and cast again.
        var sweep = new SweepQuery(1);
        Assert.Equal(2, sweep.Cast(new Vector3(500, 0, 0), 0f, new Vector3(0, 0, 1), 20f, 1 << layer));
        Assert.Same(near, sweep[0].collider.gameObject);
        Assert.Same(far, sweep[1].collider.gameObject);
        Assert.True(sweep[0].distance < sweep[1].distance);

        var query = new ColliderQuery(4);
        // A radius-1 sphere at the near centre misses the far sphere, whose centre is 5 away. One
        // hit in a capacity of 4 is not truncated.
        Assert.Equal(1, query.Sphere(new Vector3(500, 0, 3), 1f, 1 << layer, QueryTriggerInteraction.UseGlobal));
        Assert.Same(near, query[0].gameObject);
        Assert.False(query.Truncated);
        UnityEngine.Object.Destroy(root.gameObject);
    }

    [Fact]
    public void OffscreenCameraRunsTheSetupThenLetsGoOfTheTarget()
    {
        var target = RenderTexture.GetTemporary(16, 16, 16);
        Camera used = null;
        OffscreenCamera.Render(target, camera =>
        {
            // The defaults are set before the setup runs.
            Assert.Equal(60f, camera.fieldOfView);
            camera.fieldOfView = 30f;
            used = camera;
        });
        Assert.NotNull(used);
        Assert.Equal(30f, used.fieldOfView);
        // After Render, the camera is disabled and no longer holds the target, so the caller can
        // release it.
        Assert.False(used.enabled);
        Assert.Null(used.targetTexture);
        RenderTexture.ReleaseTemporary(target);
    }

    /// <summary>
    /// A squared distance under 1e-8 means the points are within 1e-4 of each other.
    /// </summary>
    private static bool Close(Vector3 a, Vector3 b) => Vec.SqrLength(a - b) < 1e-8f;
}
