// Stand-in for Il2CppSystem.Collections.IEnumerator (an interface that Il2CppInterop wraps as a class; the game's
// iterators derive it), written from ForgeCore's callers.
namespace Il2CppSystem.Collections;

public class IEnumerator : Object
{
    public IEnumerator(nint pointer) : base(pointer)
    {
    }

    public IEnumerator() : base(0)
    {
    }
}
