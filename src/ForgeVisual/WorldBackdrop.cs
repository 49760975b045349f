/*
 * Builds flat quads that each have their own Sprites/Default material. Three render queues layer
 * the backdrop, then a picture, then text. SpriteQuad also serves ImageBoard. A backdrop owns its
 * object and material, and Destroy removes both.
 */
using UnityEngine;

namespace ForgeVisual;

public sealed class WorldBackdrop
{
    /// <summary>
    /// Unity draws higher queues later, so pictures draw over backdrops and text draws over both.
    /// </summary>
    public const int Queue = 3000;
    public const int PictureQueue = 3001;
    public const int TextQueue = 3002;

    private readonly GameObject _object;
    private readonly Material _material;

    private WorldBackdrop(GameObject target, Material material)
    {
        _object = target;
        _material = material;
    }

    public static WorldBackdrop TryCreate(Transform parent, string name, Color color)
    {
        var made = SpriteQuad(parent, name, color, Queue);
        return made == null ? null : new WorldBackdrop(made.Value.Item1, made.Value.Item2);
    }

    internal static (GameObject, Material)? SpriteQuad(Transform parent, string name, Color color, int queue,
        Texture texture = null, int? layer = null)
    {
        var shader = Shaders.Find("Sprites/Default");
        // Returns before anything is created when the shader is not found.
        if (shader == null) return null;
        // A material for each quad, so SetColor changes only this backdrop.
        var material = new Material(shader) { color = color, renderQueue = queue };
        var target = new GameObject(name);
        try
        {
            if (texture != null) material.mainTexture = texture;
            if (layer.HasValue) target.layer = layer.Value;
            target.transform.SetParent(parent, false);
            target.AddComponent<MeshFilter>().sharedMesh = Shaders.Quad();
            var renderer = target.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }
        catch
        {
            // Removes the half-built object and its material, then rethrows so the caller gets no
            // partial quad.
            UnityEngine.Object.Destroy(target);
            UnityEngine.Object.Destroy(material);
            throw;
        }

        return (target, material);
    }

    public GameObject Root => _object;
    public Color Color => _material.color;

    public void SetColor(Color color) => _material.color = color;

    /// <summary>
    /// Size scales the quad, and center and depth set its local position; the default depth is 0.01
    /// along local z.
    /// </summary>
    public void Place(Vector2 size, Vector2 center, float depth = 0.01f)
    {
        _object.transform.localScale = new Vector3(size.x, size.y, 1f);
        _object.transform.localPosition = new Vector3(center.x, center.y, depth);
    }

    public void Destroy()
    {
        if (_object != null && !_object.WasCollected) UnityEngine.Object.Destroy(_object);
        // The material is created separately, so it is destroyed separately from the object.
        if (_material != null && !_material.WasCollected) UnityEngine.Object.Destroy(_material);
    }
}
