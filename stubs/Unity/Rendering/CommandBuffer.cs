// Stand-in for Unity's Rendering.CommandBuffer, written from ForgeCore's callers: it records its commands and runs
// them when executed (by Graphics.ExecuteCommandBuffer, or by the camera it is added to when that camera renders).
// Only clears and global values have an effect here; draws draw nothing.
namespace UnityEngine.Rendering;

public class CommandBuffer : Il2CppSystem.Object
{
    private readonly List<Action<Run>> _commands = new();

    public CommandBuffer(nint pointer) : base(pointer)
    {
    }

    public CommandBuffer() : base(0)
    {
    }

    public string name { get; set; }

    public void Clear() => _commands.Clear();

    public void Release() => _commands.Clear();

    public void SetRenderTarget(RenderTargetIdentifier rt) => _commands.Add(run => run.Target = rt.Texture ?? run.Start);

    public void SetRenderTarget(RenderTargetIdentifier color, RenderTargetIdentifier depth) =>
        _commands.Add(run => run.Target = color.Texture ?? run.Start);

    public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) =>
        _commands.Add(run =>
        {
            if (clearColor && run.Target is RenderTexture target)
                target.Fill(backgroundColor);
        });

    public void SetGlobalFloat(int nameID, float value) => _commands.Add(_ => Shader.SetGlobalFloat(nameID, value));

    /// <summary>Read only by shaders, which don't run here.</summary>
    public void SetGlobalVector(int nameID, Vector4 value)
    {
    }

    /// <summary>Read only by shaders, which don't run here.</summary>
    public void SetGlobalMatrixArray(int nameID, Matrix4x4[] values)
    {
    }

    /// <summary>Draws nothing.</summary>
    public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass)
    {
    }

    /// <summary>Draws nothing.</summary>
    public void DrawRenderer(Renderer renderer, Material material, int submeshIndex, int shaderPass)
    {
    }

    /// <summary>Runs the commands in order. The target starts as the given one (the camera's target, or the active
    /// texture), which the built-in targets name.</summary>
    internal void Execute(Texture target)
    {
        var run = new Run { Start = target, Target = target };
        foreach (var command in _commands.ToArray())
            command(run);
    }

    private sealed class Run
    {
        internal Texture Start;
        internal Texture Target;
    }
}
