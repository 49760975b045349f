using System;
using System.Collections.Generic;
using ForgeCore;
using GameData;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace ForgeUI;

// A picture of the 3D model an item wears, taken on a small private stage where nothing else is.
//
// The renderers under the item's model holder, or under copies of its pickup prefabs, are copied onto the
// stage with their shared meshes and plain stand-in materials. The copy is lit and shot twice by an
// offscreen camera, over black and over white, and the difference between the two shots gives each pixel's
// coverage. A picture is built once per item type; one that could not be drawn is kept as null.
public static class ItemModelIcons
{
    /// <summary>
    /// The picture is 496 by 160, about 3.1 wide to 1 high, so long models fill it; Samples is the
    /// render target's multisample count.
    /// </summary>
    const int Width = 496, Height = 160, Samples = 4;
    /// <summary>
    /// The camera and both lights cull to this layer alone, so only the stage copies are drawn and
    /// lit.
    /// </summary>
    const int Layer = 31;
    const float Margin = 1.1f;
    const float ModelWaitSeconds = 10;
    static readonly Vector3 Stage = new(4000, 4000, 4000); // far out of any mission, so nothing of it is seen
    static Shader _standard;
    /// <summary>
    /// Keyed by persistentID; a null value records a type whose picture could not be drawn.
    /// </summary>
    static readonly Dictionary<uint, Sprite> Made = new();
    // When an item type was first asked of without a model to draw: it is given up on after ModelWaitSeconds.
    static readonly Dictionary<uint, float> Waits = new();
    // The maps copied from each original material onto its stand-in.
    static readonly int[] StandInMaps =
        { Shader.PropertyToID("_MainTex"), Shader.PropertyToID("_BumpMap"), Shader.PropertyToID("_MetallicGlossMap") };

    // A picture of the item's model, or null: built once per item type. While the item shows no model yet
    // this waits, and past the wait it falls back to the item type's pickup prefabs.
    public static Sprite Of(Item item)
    {
        if (item == null || item.WasCollected) return null;
        var block = item.ItemDataBlock;
        if (block == null) return null;
        var id = block.persistentID;
        // A kept null is returned as is; a kept sprite whose texture has been destroyed falls
        // through and is built again.
        if (Made.TryGetValue(id, out var made) && (!made || made.texture))
            return made;
        var name = block.publicName ?? block.name ?? id.ToString();
        Sprite icon;
        if (!HasModel(item))
        {
            // The first call records the start; unscaled time keeps a paused or slowed game from
            // stretching the wait.
            var start = Waits.TryGetValue(id, out var began) ? began : Waits[id] = Time.unscaledTime;
            if (Time.unscaledTime - start < ModelWaitSeconds) return null;
            Waits.Remove(id);
            // The wait entry is removed first, so the prefab path starts its own wait if the game
            // has no prefabs yet.
            return Of(block);
        }
        try { icon = Build(item, name); }
        // Kept as null, so a picture that cannot be drawn is not tried again every frame.
        catch (Exception error)
        {
            Plugin.Error("ui-item-model-icon", "Item model icon of '" + name + "' could not be rendered and is not drawn: " + error + " (" + Renderers(item) + ")");
            icon = null;
        }
        // Cleared so a later rebuild of this type starts a fresh wait.
        Waits.Remove(id);
        Made[id] = icon;
        return icon;
    }

    // True while no picture of the item's type is made and the item shows no model yet.
    public static bool Waiting(Item item)
    {
        if (item == null || item.WasCollected || item.ItemDataBlock == null) return false;
        return !Made.ContainsKey(item.ItemDataBlock.persistentID) && !HasModel(item);
    }

    // Whether the item has renderers under its holder, or a base model with a prefab to borrow.
    static bool HasModel(Item item)
    {
        var root = item.m_itemModelHolder ? item.m_itemModelHolder : item.transform;
        return HasRenderers(root) || (item.BaseModel && item.BaseModel.Prefab);
    }

    // Whether any renderer is under 'root'.
    static bool HasRenderers(Transform root)
    {
        // Destroyed renderers are skipped.
        foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
            if (renderer) return true;
        return false;
    }

    // What the renderers under 'item' are, for a picture that could not be drawn.
    static string Renderers(Item item)
    {
        try
        {
            var root = item.m_itemModelHolder ? item.m_itemModelHolder : item.transform;
            var kinds = new SortedDictionary<string, int[]>(StringComparer.Ordinal); // type, total, enabled, with a mesh
            foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null) continue;
                var skinned = renderer.TryCast<SkinnedMeshRenderer>();
                var kind = skinned ? "SkinnedMeshRenderer" : renderer.TryCast<MeshRenderer>() ? "MeshRenderer" : "other";
                if (!kinds.TryGetValue(kind, out var counts)) kinds[kind] = counts = new int[3];
                counts[0]++;
                if (renderer.enabled) counts[1]++;
                var filter = renderer.GetComponent<MeshFilter>();
                if (skinned ? skinned.sharedMesh : filter && filter.sharedMesh) counts[2]++;
            }
            var list = new List<string>();
            foreach (var pair in kinds) list.Add(pair.Key + " total " + pair.Value[0] + " enabled " + pair.Value[1] + " with mesh " + pair.Value[2]);
            return "holder " + (item.m_itemModelHolder ? "model" : "item") + ", children " + root.childCount + ", renderers " + (list.Count == 0 ? "none" : string.Join(", ", list));
        }
        catch (Exception error) { return "renderers unreadable: " + error.GetType().Name; }
    }

    // A picture of an item type's pickup prefabs, or null: built once per item type, after waiting
    // ModelWaitSeconds for prefabs the game has none of yet.
    public static Sprite Of(ItemDataBlock block)
    {
        if (block == null) return null;
        var id = block.persistentID;
        if (Made.TryGetValue(id, out var made) && (!made || made.texture)) return made;
        var name = block.publicName ?? block.name ?? id.ToString();
        var prefabs = new List<GameObject>();
        if (ItemSpawnManager.ItemHasMode(id, ItemMode.Pickup))
        {
            var pool = ItemSpawnManager.GetItemPrefabs(id, ItemMode.Pickup);
            if (pool != null)
                foreach (var prefab in pool)
                    if (prefab) prefabs.Add(prefab);
        }
        // The wait applies only while there are no prefabs; once some exist the picture is built
        // at once.
        if (prefabs.Count == 0)
        {
            var start = Waits.TryGetValue(id, out var began) ? began : Waits[id] = Time.unscaledTime;
            if (Time.unscaledTime - start < ModelWaitSeconds) return null;
        }
        Sprite icon;
        try
        {
            // Thrown inside the try so that running out of wait is logged and cached as null like
            // any other failure.
            if (prefabs.Count == 0)
                throw new InvalidOperationException("the game has no pickup model of this item type");
            icon = FromPrefabs(prefabs, name);
        }
        // Kept as null, so a picture that cannot be drawn is not tried again every frame.
        catch (Exception error)
        {
            Plugin.Error("ui-item-model-icon", "Item model icon of '" + name + "' could not be rendered and is not drawn: " + error);
            icon = null;
        }
        Waits.Remove(id);
        Made[id] = icon;
        return icon;
    }

    // The item's own model where it has renderers, else a copy of its base model's prefab.
    static Sprite Build(Item item, string name)
    {
        var root = item.m_itemModelHolder ? item.m_itemModelHolder : item.transform;
        // The item's own renderers win; the base model's prefab is used only when the holder has
        // none.
        if (!HasRenderers(root) && item.BaseModel && item.BaseModel.Prefab)
            return FromPrefabs(new List<GameObject> { item.BaseModel.Prefab }, name);
        return FromModel(root, name);
    }

    // A picture of copies of 'prefabs', made under an inactive holder that is destroyed afterwards.
    static Sprite FromPrefabs(List<GameObject> prefabs, string name)
    {
        var hold = new GameObject("ForgeUI item icon hold") { hideFlags = HideFlags.HideAndDontSave };
        // Copies made under an inactive holder stay inactive, so their scripts are not woken and
        // they never show in the scene.
        hold.SetActive(false);
        try
        {
            var model = new GameObject("ForgeUI item icon model " + name);
            model.transform.SetParent(hold.transform, false);
            foreach (var prefab in prefabs)
                Object.Instantiate(prefab, model.transform);
            return FromModel(model.transform, name);
        }
        finally { Object.DestroyImmediate(hold); }
    }

    // A picture of the 3D model under 'root': every enabled, visible mesh renderer is copied onto the stage
    // at its place relative to 'root', sharing its mesh, and the copies are photographed.
    static Sprite FromModel(Transform root, string name)
    {
        var stage = new GameObject("ForgeUI item icon stage") { hideFlags = HideFlags.HideAndDontSave };
        try
        {
            stage.transform.position = Stage;
            var local = root.worldToLocalMatrix;
            var bounds = new Bounds();
            var parts = 0;
            var shadowOnly = 0;
            var switched = 0;
            var dead = 0;
            foreach (var renderer in root.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (renderer == null || !renderer.enabled) continue;
                if (renderer.shadowCastingMode == ShadowCastingMode.ShadowsOnly) { shadowOnly++; continue; }
                // Only activeSelf up to 'root' is checked, so an inactive parent above 'root',
                // such as the prefab holder, does not exclude parts.
                if (!ActiveUnder(renderer.transform, root)) { switched++; continue; }
                var filter = renderer.GetComponent<MeshFilter>();
                var mesh = filter ? filter.sharedMesh : null;
                if (mesh == null || renderer.sharedMaterial == null) { dead++; continue; } // a renderer with nothing left to show
                var part = new GameObject("part")
                {
                    layer = Layer,
                };
                part.hideFlags = HideFlags.HideAndDontSave;
                // The renderer's pose relative to 'root': the model is rebuilt at the stage with
                // its own world position and rotation dropped.
                var world = local * renderer.transform.localToWorldMatrix;
                var at = part.transform;
                at.SetParent(stage.transform, false);
                at.localPosition = world.GetColumn(3);
                at.localRotation = world.rotation;
                at.localScale = world.lossyScale;
                var copy = part.AddComponent<MeshFilter>();
                // The game's own mesh, shared rather than copied.
                copy.sharedMesh = mesh;
                var draw = part.AddComponent<MeshRenderer>();
                // The copy still points at the game's materials here; StandIns swaps them before
                // any shot.
                draw.sharedMaterials = renderer.sharedMaterials;
                draw.shadowCastingMode = ShadowCastingMode.Off;
                draw.receiveShadows = false;
                // The first part sets the bounds, because a default Bounds sits at the world
                // origin and encapsulating it would stretch the frame from the stage back to the
                // origin.
                if (parts++ == 0) bounds = draw.bounds;
                else bounds.Encapsulate(draw.bounds);
            }
            if (parts == 0)
                throw new InvalidOperationException("the item's model has no visible mesh (shadow-only " + shadowOnly +
                    ", switched off " + switched + ", no mesh or material " + dead + ")");
            var standins = StandIns(stage); // a stand-in per original material, destroyed after the shots
            // An empty picture becomes an exception so it is logged and cached as null.
            try { return Photograph(stage, bounds, name) ?? throw new InvalidOperationException("the camera drew nothing of the item's model (an empty picture)"); }
            finally { foreach (var stand in standins) Object.DestroyImmediate(stand); }
        }
        finally { Object.DestroyImmediate(stage); }
    }

    // Swaps every material on the stage for a standard-shader stand-in carrying the original's maps, one
    // stand-in per original material. The originals are not touched.
    static List<Material> StandIns(GameObject stage)
    {
        // The unity null check finds the shader again if a cached one was destroyed.
        if (!_standard) _standard = Shader.Find("Standard");
        if (!_standard) throw new InvalidOperationException("Unity's standard shader is not loaded to draw the item's model with");
        var made = new Dictionary<nint, Material>();
        foreach (var renderer in stage.GetComponentsInChildren<MeshRenderer>(true))
        {
            // sharedMaterials hands back a copy of the array, so the edited array has to be
            // assigned back below.
            var materials = renderer.sharedMaterials;
            for (var i = 0; i < materials.Length; i++)
            {
                var original = materials[i];
                if (original == null) continue;
                if (!made.TryGetValue(original.Pointer, out var stand))
                {
                    var copy = new Material(_standard) { name = "ForgeUI item icon stand-in " + original.name };
                    copy.hideFlags = HideFlags.HideAndDontSave;
                    stand = copy;
                    foreach (var map in StandInMaps)
                        if (original.HasProperty(map)) stand.SetTexture(map, original.GetTexture(map));
                    made[original.Pointer] = stand;
                }
                materials[i] = stand;
            }
            renderer.sharedMaterials = materials;
        }
        return new List<Material>(made.Values);
    }

    // True while 't' and everything above it up to 'holder' are switched on: a model part switched off
    // is not visible, so is not measured or drawn.
    static bool ActiveUnder(Transform t, Transform holder)
    {
        // The holder's own state, and anything above it, is not checked.
        for (var p = t; p != null && p != holder; p = p.parent)
            if (!p.gameObject.activeSelf) return false;
        return true;
    }

    // Lights the stage's copies with a key and a fill light, frames them from a three-quarter view along
    // their longest side, and builds the sprite from a shot over black and a shot over white. Null when
    // no pixel is covered.
    static Sprite Photograph(GameObject stage, Bounds bounds, string name)
    {
        var rig = new GameObject("ForgeUI item icon rig") { hideFlags = HideFlags.HideAndDontSave };
        RenderTexture target = null;
        var previous = RenderTexture.active;
        try
        {
            var mask = 1 << Layer;
            var key = new GameObject("key") { layer = Layer };
            key.transform.SetParent(rig.transform, false);
            var keyLight = key.AddComponent<Light>();
            keyLight.type = LightType.Directional;
            keyLight.shadows = LightShadows.None;
            keyLight.cullingMask = mask;
            keyLight.intensity = 1.1f;
            var fill = new GameObject("fill") { layer = Layer };
            fill.transform.SetParent(rig.transform, false);
            var fillLight = fill.AddComponent<Light>();
            fillLight.type = LightType.Directional;
            fillLight.shadows = LightShadows.None;
            fillLight.cullingMask = mask;
            fillLight.intensity = 0.45f;

            // The model's axes from thinnest to longest: the camera looks along the thinnest, tilted a little,
            // with the middle one up, so the longest runs across the wide picture.
            var extents = bounds.extents;
            var axes = new[] { Vector3.right, Vector3.up, Vector3.forward };
            var order = new[] { 0, 1, 2 };
            Array.Sort(order, (a, b) => extents[a].CompareTo(extents[b]));
            var thinnest = axes[order[0]];
            var middle = axes[order[1]];
            var longest = axes[order[2]];
            // For a model long along x, high along y and thin along z this is (-0.35, 0.45, 1)
            // normalized, about (-0.30, 0.39, 0.87): mostly face-on, a little from above and from
            // the long side's far end.
            var direction = (thinnest + middle * 0.45f - longest * 0.35f).normalized;
            var center = bounds.center;
            var view = rig.transform;
            // The camera is orthographic, so the distance of 20 only decides clipping: with near
            // 0.01 and far 100, parts up to about 20 units toward the camera and 80 away from the
            // center are kept.
            view.position = center + direction * 20f;
            view.rotation = Quaternion.LookRotation(-direction, middle);
            // Both lights point along the view, so they light the camera-facing side: the key from
            // above and to the left, the fill a little from below and from the right.
            key.transform.rotation = Quaternion.LookRotation(view.forward + view.up * -0.5f + view.right * 0.6f, view.up);
            fill.transform.rotation = Quaternion.LookRotation(view.forward + view.up * 0.2f - view.right * 0.8f, view.up);

            // Half the picture's height that holds every corner of the bounds, with a margin.
            var halfWidth = 0f;
            var halfHeight = 0f;
            for (var corner = 0; corner < 8; corner++)
            {
                // Bits 0, 1 and 2 of 'corner' pick max or min on x, y and z: corner 5 is max x,
                // min y, max z.
                var offset = bounds.min + Vector3.Scale(bounds.size, new Vector3(corner & 1, corner >> 1 & 1, corner >> 2 & 1)) - center;
                halfWidth = Math.Max(halfWidth, Math.Abs(Vector3.Dot(offset, view.right)));
                halfHeight = Math.Max(halfHeight, Math.Abs(Vector3.Dot(offset, view.up)));
            }
            // orthographicSize is half the height, so the width is converted through the aspect:
            // halfWidth 3.1 and halfHeight 0.5 give max(0.5, 3.1 × 160 / 496 = 1.0) × 1.1 = 1.1.
            var size = Math.Max(halfHeight, halfWidth * Height / Width) * Margin;

            // One target serves both shots; each shot is read back before the next draws over it.
            target = RenderTexture.GetTemporary(Width, Height, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB, Samples);
            var dark = Shot(view, size, mask, target, Color.black);
            var light = Shot(view, size, mask, target, Color.white);
            var pixels = new Color32[dark.Length];
            var covered = 0;
            for (var i = 0; i < pixels.Length; i++)
            {
                var d = dark[i];
                var l = light[i];
                // What shows through of the white ground is what the model does not cover.
                var coverage = Math.Clamp(1f - (l.r - d.r + (l.g - d.g) + (l.b - d.b)) / 765f, 0f, 1f);
                // Below 0.02, about 5 of 255, a pixel stays transparent black and is not counted
                // as covered.
                if (coverage < 0.02f) continue;
                covered++;
                // Over black the shot holds colour times coverage, so dividing restores it: 60 at
                // coverage 0.5 becomes 120.
                pixels[i] = new Color32(Channel(d.r, coverage), Channel(d.g, coverage), Channel(d.b, coverage), (byte)Math.Round(coverage * 255f));
            }
            // The caller turns null into an error.
            if (covered == 0) return null;

            var texture = new Texture2D(Width, Height, TextureFormat.RGBA32, false)
            {
                name = "ForgeUI item " + name,
                hideFlags = HideFlags.HideAndDontSave,
            };
            Il2CppArrays.Upload(texture, pixels);
            // Makes the texture no longer readable, dropping its CPU copy of the pixels.
            texture.Apply(false, true);
            var sprite = Sprite.Create(texture, new Rect(0, 0, Width, Height), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = texture.name;
            sprite.hideFlags = HideFlags.HideAndDontSave;
            return sprite;
        }
        finally
        {
            // Shot makes the target active, so the caller's active render texture is put back
            // before the target is released.
            RenderTexture.active = previous;
            if (target) RenderTexture.ReleaseTemporary(target);
            Object.DestroyImmediate(rig);
        }
    }

    static byte Channel(byte value, float coverage) // straight alpha under a black ground: what each part alone is worth
        => (byte)Math.Min(255, Math.Round(value / coverage));

    /// <summary>
    /// Renders one shot over 'background' into 'target' and reads it back through a temporary
    /// texture that is destroyed right after.
    /// </summary>
    static Color32[] Shot(Transform view, float size, int mask, RenderTexture target, Color background)
    {
        OffscreenCamera.Render(target, cam =>
        {
            cam.cullingMask = mask;
            cam.orthographic = true;
            cam.orthographicSize = size;
            cam.nearClipPlane = 0.01f;
            cam.farClipPlane = 100f;
            cam.backgroundColor = background;
            cam.transform.SetPositionAndRotation(view.position, view.rotation);
        });
        RenderTexture.active = target;
        var texture = new Texture2D(Width, Height, TextureFormat.RGBA32, false);
        texture.hideFlags = HideFlags.HideAndDontSave;
        try
        {
            texture.ReadPixels(new Rect(0, 0, Width, Height), 0, 0, false);
            return Il2CppArrays.ToManaged<Color32>(texture.GetPixels32()); // bottom row first
        }
        finally { Object.DestroyImmediate(texture); }
    }
}
