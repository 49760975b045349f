// Stand-in for the game's LayerManager (global namespace), written from ForgeCore's callers: at start-up it makes its
// layer masks of the game's named layers (LayerMask.Names): the world stands on Default, players, enemies and the
// enemies' damageable parts on layers of their own.
public class LayerManager : Il2CppSystem.Object
{
    public LayerManager(nint pointer) : base(pointer)
    {
    }

    public LayerManager()
    {
    }

    public static int MASK_UNITY_NAVMESH_GENERATION = Mask("Default");

    public static int MASK_WORLD = Mask("Default");

    public static int MASK_EXPLOSION_BLOCKERS = Mask("Default");

    public static int MASK_AGENT = Mask("PlayerAgent", "Enemy");

    public static int MASK_ENEMY = Mask("Enemy");

    public static int MASK_ENEMY_DAMAGABLE = Mask("EnemyDamagable");

    public static int MASK_EXPLOSION_TARGETS = Mask("PlayerAgent", "EnemyDamagable");

    public static int MASK_BULLETWEAPON_RAY = Mask("Default", "EnemyDamagable");

    private static int Mask(params string[] layers) => layers.Sum(layer => 1 << UnityEngine.LayerMask.NameToLayer(layer));
}
