// Stand-in for the game's Gear.GearIconRendering (it loads a gear, frames it and draws its icon), written from
// ForgeCore's callers.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Gear;

public class GearIconRendering : MonoBehaviour
{
    public GearIconRendering(nint pointer) : base(pointer) { }
    public GearIconRendering() : base(0) { }

    /// <summary>The icons drawn, by gear checksum.</summary>
    public static Il2CppSystem.Collections.Generic.Dictionary<uint, Sprite> s_cachedSprites = new();

    /// <summary>The icon files the game keeps, by gear checksum.</summary>
    public static readonly Dictionary<uint, string> Files = new();

    public static bool TryGetGearIconFilePath(uint checksum, out string path) => Files.TryGetValue(checksum, out path);

    /// <summary>Reads an icon file back as a sprite: a 4 by 4 picture, when the file is there.</summary>
    public static bool TryGetGearIconSprite(uint checksum, out Sprite sprite)
    {
        sprite = null;
        if (!Files.TryGetValue(checksum, out var path) || !System.IO.File.Exists(path)) return false;
        var texture = new Texture2D(4, 4, TextureFormat.RGBA32, false);
        sprite = Sprite.Create(texture, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f), 4f);
        return true;
    }

    /// <summary>The game's own load: the gear is built as an object and the job's results are set.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadGearForIconJob(IconRenderJob job)
    {
        job.asyncLoadingStarted = true;
        var results = new IconRenderJobResult[job.datas.Length];
        for (var i = 0; i < results.Length; i++) results[i] = new IconRenderJobResult { gearID = job.gearToRender };
        job.results = results;
        job.loadedGearGO = new GameObject("Gear " + job.gearToRender?.PublicGearName);
        job.asyncLoadingDone = true;
    }

    /// <summary>Draws the job's loaded gear into its icon.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RenderIconJob(IconRenderJob job)
    {
    }

    /// <summary>Frames the job's loaded gear: the bounds of its renderers.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Bounds RenderIconPrep(IconRenderJob job)
    {
        var bounds = new Bounds();
        var found = false;
        if (job.loadedGearGO != null)
            foreach (var renderer in job.loadedGearGO.GetComponentsInChildren<Renderer>(false))
            {
                if (found) bounds.Encapsulate(renderer.bounds);
                else { bounds = renderer.bounds; found = true; }
            }
        return bounds;
    }

    public class IconRenderJob : Il2CppSystem.Object
    {
        public IconRenderJob(nint pointer) : base(pointer) { }
        public IconRenderJob() : base(0) { }

        public GearIDRange gearToRender;
        public IconRenderJobData[] datas = { new() };
        public IconRenderJobResult[] results;
        public bool asyncLoadingStarted;
        public bool asyncLoadingDone;
        public GameObject loadedGearGO;
    }
}

/// <summary>What an icon job draws: one icon size.</summary>
public class IconRenderJobData : Il2CppSystem.Object
{
    public IconRenderJobData(nint pointer) : base(pointer) { }
    public IconRenderJobData() : base(0) { }

    public int width = 256;
    public int height = 128;
}

/// <summary>One drawn icon of a job, for the gear it is of.</summary>
public class IconRenderJobResult : Il2CppSystem.Object
{
    public IconRenderJobResult(nint pointer) : base(pointer) { }
    public IconRenderJobResult() : base(0) { }

    public GearIDRange gearID;
    public Texture2D texture;
}
