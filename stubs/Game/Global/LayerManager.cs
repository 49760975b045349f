// Stand-in for the game's LayerManager (global namespace), written from ForgeCore's callers: its layer masks are
// plain fields that the start or a test sets.
public class LayerManager : Il2CppSystem.Object
{
    public LayerManager(nint pointer) : base(pointer)
    {
    }

    public LayerManager()
    {
    }

    public static int MASK_UNITY_NAVMESH_GENERATION;
}
