// Stand-in for the game's ClusteredRendering (global namespace), written from ForgeCore's callers: the current one
// and its camera, set by the start or a test.
using UnityEngine;

public class ClusteredRendering : MonoBehaviour
{
    public ClusteredRendering(nint pointer) : base(pointer)
    {
    }

    public static ClusteredRendering Current;

    public Camera m_camera;
}
