// Stand-in for UnityEngine.KeyCode, written from ForgeCore's callers (Unity's values).
namespace UnityEngine;

public enum KeyCode
{
    None = 0,
    RightArrow = 275,
    LeftArrow = 276,
    RightControl = 305,
    LeftControl = 306,
    Mouse0 = 323,
    Mouse1 = 324,
    Mouse2 = 325,
    Mouse3 = 326,
    Mouse4 = 327,
    Mouse5 = 328,
    Mouse6 = 329,
}
