// Stand-ins for Unity's Rendering enums (ShadowCastingMode, IndexFormat, BlendMode, CompareFunction, CullMode,
// CameraEvent, BuiltinRenderTextureType, ShaderPropertyFlags), written from ForgeCore's callers.
namespace UnityEngine.Rendering;

public enum ShadowCastingMode
{
    Off = 0,
    On = 1,
    TwoSided = 2,
    ShadowsOnly = 3,
}

public enum IndexFormat
{
    UInt16 = 0,
    UInt32 = 1,
}

public enum BlendMode
{
    Zero = 0,
    One = 1,
    SrcAlpha = 5,
    OneMinusSrcAlpha = 10,
}

public enum CompareFunction
{
    LessEqual = 4,
    Always = 8,
}

public enum CullMode
{
    Off = 0,
}

public enum CameraEvent
{
    AfterForwardAlpha = 6,
}

public enum BuiltinRenderTextureType
{
    CurrentActive = 1,
    CameraTarget = 2,
}

[Flags]
public enum ShaderPropertyFlags
{
    None = 0,
    HDR = 16,
}
