// Stand-in for Unity's AudioListener, written from ForgeCore's callers.
namespace UnityEngine;

public class AudioListener : Behaviour
{
    public AudioListener(nint pointer) : base(pointer)
    {
    }

    public AudioListener() : base(0)
    {
    }
}
