// Stand-in for the game's sound engine wrapper component AkGameObj (global namespace), written from ForgeCore's
// callers: the emitter the sound engine posts on for a game object.
using UnityEngine;

public class AkGameObj : MonoBehaviour
{
    public AkGameObj(nint pointer) : base(pointer)
    {
    }

    public AkGameObj() : base(0)
    {
    }
}
