// Stand-ins for Unity's light enums (LightType, LightShadows), written from ForgeCore's callers.
namespace UnityEngine;

public enum LightType
{
    Spot = 0,
    Directional = 1,
    Point = 2,
}

public enum LightShadows
{
    None = 0,
    Hard = 1,
    Soft = 2,
}
