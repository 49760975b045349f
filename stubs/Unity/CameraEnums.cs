// Stand-ins for Unity's camera enums (CameraClearFlags, DepthTextureMode, RenderingPath), written from ForgeCore's
// callers.
namespace UnityEngine;

public enum CameraClearFlags
{
    Skybox = 1,
    SolidColor = 2,
    Depth = 3,
    Nothing = 4,
}

[Flags]
public enum DepthTextureMode
{
    None = 0,
    Depth = 1,
}

public enum RenderingPath
{
    Forward = 1,
    DeferredShading = 3,
}
