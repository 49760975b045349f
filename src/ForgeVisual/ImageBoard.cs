/*
 * Shows a texture on a sprite quad placed at the picture render queue and scaled to the given
 * width and height. Each board owns both its object and its own material, and Destroy removes
 * both.
 */
using UnityEngine;

namespace ForgeVisual;

public sealed class ImageBoard
{
    private readonly GameObject _object;
    private readonly Material _material;

    private ImageBoard(GameObject target, Material material)
    {
        _object = target;
        _material = material;
    }

    /// <summary>
    /// Returns null when SpriteQuad cannot build the quad, for example when the sprite shader is
    /// not found.
    /// </summary>
    public static ImageBoard TryCreate(Transform parent, string name, int layer, Texture2D texture,
        float width, float height)
    {
        var made = WorldBackdrop.SpriteQuad(parent, name, Color.white, WorldBackdrop.PictureQueue, texture, layer);
        if (made == null) return null;
        made.Value.Item1.transform.localScale = new Vector3(width, height, 1f);
        return new ImageBoard(made.Value.Item1, made.Value.Item2);
    }

    public GameObject Root => _object;

    public void Destroy()
    {
        if (_object != null && !_object.WasCollected) UnityEngine.Object.Destroy(_object);
        if (_material != null && !_material.WasCollected) UnityEngine.Object.Destroy(_material);
    }
}
