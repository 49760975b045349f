// Stand-in for the game's FPS_Content (global namespace), written from ForgeCore's callers: switching first-person
// content on puts the objects on the first-person layer.
using UnityEngine;

public class FPS_Content : MonoBehaviour
{
    public FPS_Content(nint pointer) : base(pointer)
    {
    }

    /// <summary>The layer first-person content is drawn on.</summary>
    public const int Layer = 12;

    public static void SetEnabledForGameObject(GameObject go, bool enabled, int depth)
    {
        if (!enabled) return;
        go.layer = Layer;
        if (depth <= 0) return;
        for (var i = 0; i < go.transform.childCount; i++)
            SetEnabledForGameObject(go.transform.GetChild(i).gameObject, enabled, depth - 1);
    }
}
