// Stand-in for the game's UIClipFeeder, written from ForgeCore's callers.

/// <summary>Feeds a clip rectangle to the text meshes under its scan root.</summary>
public class UIClipFeeder : UnityEngine.MonoBehaviour
{
    public UIClipFeeder(nint pointer) : base(pointer)
    {
    }

    public UIClipFeeder() : base(0)
    {
    }

    /// <summary>The root whose text meshes are clipped.</summary>
    public UnityEngine.Transform m_clippingScanRoot;

    public void Setup(bool rescan)
    {
    }
}
