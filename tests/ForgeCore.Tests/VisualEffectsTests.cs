/*
 * Exercises ForgeVisual's effects and visuals end to end. Each test builds the game objects or
 * temporary files it needs, calls the feature, runs engine frames and inspects the resulting
 * objects, lights and materials. LocalPlayer makes a locally owned agent with a camera at the
 * origin and an ambient light, and installs it as PlayerManager's local player. The class saves
 * the previous local player on construction and puts it back in Dispose. Tests that change shared
 * plug-in settings or static pools clear them first and restore the settings in finally blocks.
 */
using System.Security.Cryptography;
using FX_EffectSystem;
using ForgeVisual;
using Player;
using UnityEngine;
using Xunit;

namespace ForgeCore.Tests;

// ForgeVisual part 1, through its own code over the Unity and game stand-ins: effect slots, sprites,
// trails and beams, point lights, camera shake, glow, imported models, zone volumes, world text and ambient leases.
// The plug-in is started once (PluginStart); frames run through the stand-in engine loop, which drives its CoreDriver.
public class VisualEffectsTests : IDisposable
{
    /// <summary>The local player before the test, put back after it.</summary>
    private readonly PlayerAgent _local = PlayerManager.LocalPlayerAgent;

    /// <summary>
    /// xUnit makes a new instance for every test, so this runs before each one.
    /// </summary>
    public VisualEffectsTests() => PluginStart.Ensure();

    /// <summary>
    /// xUnit calls Dispose after each test, so the local player set by LocalPlayer never carries
    /// into the next test.
    /// </summary>
    public void Dispose() => PlayerManager.LocalPlayerAgent = _local;

    /// <summary>A local player whose camera stands at the origin looking along +z, with an ambient light.</summary>
    private static LocalPlayerAgent LocalPlayer()
    {
        var agent = new GameObject("visual test player").AddComponent<LocalPlayerAgent>();
        agent.IsLocallyOwned = true;
        var eye = new GameObject("visual test eye");
        agent.FPSCamera = eye.AddComponent<FPSCamera>();
        agent.FPSCamera.m_camera = eye.AddComponent<Camera>();
        var light = new GameObject("visual test ambient").AddComponent<EffectLight>();
        light.Intensity = 1f;
        light.Range = 10f;
        light.Color = Color.white;
        agent.m_ambientLight = light;
        PlayerManager.LocalPlayerAgent = agent;
        // One frame is run before returning, so the test starts after an update has seen the new
        // player.
        EngineLoop.RunFrame();
        return agent;
    }

    [Fact]
    public void AnEffectSlotPlaysAtAPointLivesForItsSecondsAndIsCulledBeyondTheDistance()
    {
        LocalPlayer();
        // Each run gets its own folder under the temp path, named with a new GUID.
        var folder = Path.Combine(Path.GetTempPath(), "forge-fx-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var bundle = Path.Combine(folder, "effects.bundle");
        File.WriteAllText(bundle, "blast GameObject");
        var slots = Path.Combine(folder, "slots.json");
        // The slot Blast plays the bundle's item blast and lives for two seconds.
        File.WriteAllText(slots, "{ \"Slots\": { \"Blast\": { \"Item\": \"blast\", \"Seconds\": 2 } } }");

        var table = FxSlots.Load("test.visual.fx", "TestFx", bundle, slots);
        var blast = table.Find("Blast");
        Assert.NotSame(FxHandle.Nothing, blast);

        // Two copies are played with the camera at the origin: one 5 m ahead and one 200 m ahead.
        Fx.Play(blast, new Vector3(0, 0, 5), Vector3.up);
        Fx.Play(blast, new Vector3(0, 0, 200), Vector3.up);
        EngineLoop.RunFrame();
        var root = GameObject.Find("ForgeVisual effects").transform;
        // Copies are named by pack, item and a number in play order, under the ForgeVisual effects
        // root.
        var near = root.Find("TestFx:blast #0").gameObject;
        var far = root.Find("TestFx:blast #1").gameObject;
        Assert.Equal(new Vector3(0, 0, 5), near.transform.position);
        Assert.True(near.activeSelf);
        // 200 m is beyond the Culling distance of 70 m, so that copy is paused and hidden.
        Assert.False(far.activeSelf);

        // Twenty-two frames of 0.1 s make 2.2 s, past the slot's 2 s, so the near copy must have
        // ended.
        PluginStart.Frames(22, 0.1f);
        Assert.False(near.activeSelf);
    }

    [Fact]
    public void ASlotFileWithAMisTypedLaserIsRefusedWithoutThrowing()
    {
        var folder = Path.Combine(Path.GetTempPath(), "forge-fx-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var bundle = Path.Combine(folder, "effects.bundle");
        File.WriteAllText(bundle, "beam GameObject");
        var slots = Path.Combine(folder, "slots.json");
        File.WriteAllText(slots, "{ \"Slots\": { \"Beam\": { \"Item\": \"beam\", \"LaserHead\": 5 } } }");
        // LaserHead is given a number here, and loading must return FxSlots.Empty rather than
        // throw.
        Assert.Same(FxSlots.Empty, FxSlots.Load("test.visual.fx.laser", "TestLaser", bundle, slots));
    }

    [Fact]
    public void AnEmittedSpriteIsUpAndGoneAfterItsLife()
    {
        LocalPlayer();
        var before = SpritePool.Live;
        var sprite = SpritePool.Emit(SpriteSpawn.Of(SpriteSheet.SoftDot, SpriteFace.Camera, new Vector3(0, 0, 3),
            1f, 0.1f, 0.1f, Color.white, Color.white));
        Assert.True(sprite.Alive);
        Assert.Equal(before + 1, SpritePool.Live);
        // Twelve frames of 0.1 s, 1.2 s in all, must outlast the sprite.
        PluginStart.Frames(12, 0.1f);
        Assert.False(sprite.Alive);
    }

    [Fact]
    public void TheShippedArtServesDecalsToonAndCutOutMaterialsAndTheForgeEffects()
    {
        var decal = Decals.Shared.Place(SpriteSheet.SoftDot, new Vector3(0, 0, 3), Vector3.up, 1f, Color.white, 1f, 0.5f);
        Assert.True(decal.Alive);
        Assert.NotNull(Toon.Create(ToonLighting.Forward, "visual test toon"));
        Assert.NotNull(LitMaterial.Create("visual test cut-out", SolidTextures.White, SolidTextures.White, true, 0.5f, out _));
        // The explosion is looked up by name among the shipped models, and the spawned copy is
        // destroyed at the end.
        var explosion = Models.Get("Forge:forge_explosion").Spawn(Vector3.zero, Quaternion.identity);
        Assert.NotNull(explosion);
        UnityEngine.Object.Destroy(explosion);
    }

    [Fact]
    public void ATrailFollowsItsPointsAndABeamShowsBetweenTwoPoints()
    {
        LocalPlayer();
        var start = new Vector3(0, 1, 0);
        // With eight ribbon points, the newest point is read at index 0 after three moves, and the
        // start stays at the last index, 7.
        var trail = Trails.Rent(start, new TrailStyle { RibbonPoints = 8 });
        Assert.NotNull(trail);
        for (var i = 1; i <= 3; i++)
        {
            EngineLoop.RunFrame();
            trail.Move(start + new Vector3(i, 0, 0), i / 3f);
        }
        Assert.Equal(start + new Vector3(3, 0, 0), trail.Line.GetPosition(0));
        Assert.Equal(start, trail.Line.GetPosition(7));
        trail.End();

        var beam = Beams.Create(new Color(1f, 0f, 0f), new BeamStyle());
        Assert.NotNull(beam);
        var from = new Vector3(0, 0, 2);
        var to = new Vector3(0, 3, 2);
        beam.Show(from, to);
        Assert.True(beam.Visible);
        Assert.True(beam.Object.activeSelf);
        foreach (var line in beam.Object.GetComponentsInChildren<LineRenderer>())
            Assert.Equal((from, to), (line.GetPosition(0), line.GetPosition(1)));
        beam.Release();
        // Release leaves the beam object in place but inactive.
        Assert.False(beam.Object.activeSelf);
    }

    [Fact]
    public void AFlashTakesALightOnlyWhileFlashLightsIsOn()
    {
        LocalPlayer();
        var spec = new PointLightSpec(new Color(1f, 0.9f, 0.4f), 5f, 2f, 0.5f);
        var setting = ForgeVisual.Plugin.FlashLights;
        try
        {
            // Clear empties FX_Manager.Allocated, so the count starts at zero.
            PointLights.Clear();
            setting.Value = true;
            PointLights.Flash(new Vector3(0, 0, 2), spec, Scene.Now);
            Assert.Single(FX_Manager.Allocated);
            EngineLoop.RunFrame();
            // With the setting on, one flash allocates exactly one light, whose intensity is above
            // zero after a frame.
            Assert.True(FX_Manager.Allocated[0].m_intensity > 0f);

            PointLights.Clear();
            Assert.Empty(FX_Manager.Allocated);
            setting.Value = false;
            PointLights.Flash(new Vector3(0, 0, 2), spec, Scene.Now);
            // With the setting off, Flash allocates no light at all.
            Assert.Empty(FX_Manager.Allocated);
        }
        finally { setting.Value = true; }
    }

    [Fact]
    public void CameraShakeIsScaledByShakeStrength()
    {
        var player = LocalPlayer();
        var setting = ForgeVisual.Plugin.ShakeStrength;
        try
        {
            setting.Value = 0.5f;
            CameraShake.Clear();
            // ShakeHere returns the amplitude applied at the player: 1 scaled by the strength of
            // 0.5 gives 0.5. That value is also written to the camera's m_shakeAmplitude.
            Assert.Equal(0.5f, CameraShake.ShakeHere(new ShakeSpec(1f, 10f)));
            Assert.Equal(0.5f, player.FPSCamera.m_shakeAmplitude);
        }
        finally
        {
            setting.Value = 1f;
            CameraShake.Clear();
        }
    }

    [Fact]
    public void GlowSetsTheEmissiveColour()
    {
        var model = new GameObject("visual test glow");
        var renderer = model.AddComponent<MeshRenderer>();
        var material = new Material(Shader.Find("Standard"));
        // The original material starts with a black emissive colour, checked again at the end.
        material.SetColor(Glow.EmissiveColorName, Color.black);
        renderer.sharedMaterial = material;

        // The using declaration disposes the glow when the test ends.
        using var glow = Glow.For(model, GlowMode.Whole);
        glow.Set(new Color(1f, 0f, 0f));
        var set = renderer.sharedMaterial.GetColor(Glow.EmissiveColor);
        // The emissive colour must be red within 1e-4, with green and blue exactly zero.
        Assert.True(Math.Abs(set.r - 1f) < 1e-4f && set.g == 0f && set.b == 0f, set.ToString());
        // The renderer wears a copy, so the shared original keeps its colour.
        Assert.Equal(Color.black, material.GetColor(Glow.EmissiveColor));
    }

    [Fact]
    public void AnImportedModelIsReadFromItsFilesAndSpawns()
    {
        // One triangle: three vertices of position, normal and uv, then three indices, after the FMSH header.
        var mesh = new MemoryStream();
        var write = new BinaryWriter(mesh);
        // The magic comes first, then 1, the vertex count 3 and the index count 3. The counts
        // match the descriptor's.
        write.Write(ImportedMesh.Magic);
        write.Write(1u);
        write.Write(3u);
        write.Write(3u);
        // Each vertex has eight floats: position (x, y, 0), normal (0, 0, -1) and uv (x, y).
        foreach (var (x, y) in new[] { (0f, 0f), (1f, 0f), (0f, 1f) })
        {
            write.Write(x); write.Write(y); write.Write(0f);
            write.Write(0f); write.Write(0f); write.Write(-1f);
            write.Write(x); write.Write(y);
        }
        write.Write(0u); write.Write(1u); write.Write(2u);
        var bytes = mesh.ToArray();
        // The descriptor carries the lowercase hex SHA-256 of these exact mesh bytes, so
        // CheckFiles sees matching data.
        var sha = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        var json = "{ \"format\": 1, \"mesh\": { \"sha256\": \"" + sha + "\", \"vertices\": 3, \"indices\": 3 },"
            + " \"submeshes\": [ { \"start\": 0, \"count\": 3, \"material\": 0 } ],"
            + " \"materials\": [ { \"name\": \"red\", \"baseColor\": [1, 0, 0, 1] } ] }";

        var descriptor = ImportedModelDescriptor.Parse(json, out var failure);
        Assert.Null(failure);
        Assert.True(descriptor.CheckFiles(bytes, Array.Empty<byte[]>(), out failure), failure?.ToString());

        using var models = new ImportedModels();
        var result = models.Create(descriptor, bytes, Array.Empty<byte[]>());
        Assert.True(result.Ok, result.Failure?.ToString());
        var spawned = result.Model.Spawn(null, "visual test imported");
        Assert.Equal(3, spawned.GetComponent<MeshFilter>().sharedMesh.vertexCount);
        // One submesh using material 0 gives exactly one material on the renderer.
        Assert.Single(spawned.GetComponent<MeshRenderer>().sharedMaterials);
    }

    [Fact]
    public void ResizingASphereZoneChangesItsMeshBounds()
    {
        using var zone = ZoneVolume.Create("visual test zone", ZoneShape.Sphere, new ZoneLook(ZoneStyle.Solid, 0f, 1f, 0f, 0.5f, 1f));
        // The mesh is taken once before resizing. The checks therefore show that Resize reshapes
        // this same mesh.
        var mesh = zone.Root.Find("appearance").GetComponent<MeshFilter>().sharedMesh;
        zone.Resize(2f, 2f, 2f);
        // A resize of 2 on each axis must give bounds of size 2 per axis, within 0.01.
        Assert.True(Vector3.Distance(new Vector3(2, 2, 2), mesh.bounds.size) < 0.01f, mesh.bounds.size.ToString());
        zone.Resize(4f, 4f, 4f);
        Assert.True(Vector3.Distance(new Vector3(4, 4, 4), mesh.bounds.size) < 0.01f, mesh.bounds.size.ToString());
    }

    [Fact]
    public void ASignBoardShowsItsText()
    {
        var face = new GameObject("visual test sign").transform;
        var sign = SignBoard.TryCreate(face, "backdrop", 1f, 0.5f, 0.05f, Color.black);
        Assert.NotNull(sign);
        var text = sign.ShowText("text", WorldTextStyle.Default, "Keep out");
        Assert.Equal("Keep out", text.Text.text);
        // The default world text style must use the ForgeUI.Tech.Latin.10 font.
        Assert.Equal("ForgeUI.Tech.Latin.10", text.Text.font.name);
        Assert.True(text.Root.activeSelf);
        // The text root hangs directly from the sign's face transform.
        Assert.Same(face, text.Root.transform.parent);
        sign.Destroy();
    }

    [Fact]
    public void AnAmbientLeaseChangesTheLightAndReleasingItRestoresIt()
    {
        var light = LocalPlayer().m_ambientLight;
        var lease = Ambient.Lease("test.visual.ambient", brightness: 3f, range: 20f);
        // The lease writes at once: intensity 3 and range 20 are on the light before any frame
        // runs.
        Assert.Equal((3f, 20f), (light.Intensity, light.Range));
        EngineLoop.RunFrame();
        Assert.True(lease.Active);
        lease.Release();
        // Release puts back LocalPlayer's intensity of 1 and range of 10.
        Assert.Equal((1f, 10f), (light.Intensity, light.Range));

        // A lease that fades in owns its field from the start, before the first step is written.
        var fading = Ambient.Lease("test.visual.ambient", brightness: 3f, seconds: 1f);
        // Only brightness is given to this lease, and it owns that one field.
        Assert.Equal(1, fading.OwnedFields);
        fading.Release();
    }
}
