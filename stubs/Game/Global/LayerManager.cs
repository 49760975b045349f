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

    public static int MASK_WORLD;

    public static int MASK_EXPLOSION_BLOCKERS;

    public static int MASK_AGENT;

    public static int MASK_ENEMY;

    public static int MASK_ENEMY_DAMAGABLE;

    public static int MASK_EXPLOSION_TARGETS;

    public static int MASK_BULLETWEAPON_RAY;
}
