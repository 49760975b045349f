// Stand-in for Unity's Graphics, written from ForgeCore's callers: Blit copies pixels (the material's shader does
// not run), command buffers run their clears, and meshes are drawn nowhere.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine;

public static class Graphics
{
    public static void Blit(Texture source, RenderTexture dest, Material mat, int pass) =>
        Blit(source, dest, new Vector2(1f, 1f), Vector2.zero);

    /// <summary>Copies source into dest (the active texture when null), nearest pixel, reading source at uv * scale + offset.</summary>
    public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
    {
        dest ??= RenderTexture.active;
        if (dest == null)
            return;
        for (var y = 0; y < dest.height; y++)
        for (var x = 0; x < dest.width; x++)
            dest.Pixels[y * dest.width + x] = source.Sample(
                (x + 0.5f) / dest.width * scale.x + offset.x,
                (y + 0.5f) / dest.height * scale.y + offset.y);
    }

    /// <summary>Draws nothing.</summary>
    public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera)
    {
    }

    /// <summary>Draws nothing.</summary>
    public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera,
        int submeshIndex, MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows)
    {
    }

    /// <summary>Draws nothing.</summary>
    public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material,
        Il2CppStructArray<Matrix4x4> matrices, int count, MaterialPropertyBlock properties,
        ShadowCastingMode castShadows, bool receiveShadows, int layer)
    {
    }

    /// <summary>Runs the buffer's commands now, starting on the active render texture.</summary>
    public static void ExecuteCommandBuffer(CommandBuffer buffer) => buffer.Execute(RenderTexture.active);
}
