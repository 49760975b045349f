// Stand-in for the game's eResourceContainerSpawnType, written from ForgeCore's callers.
public enum eResourceContainerSpawnType
{
    Health,
    AmmoWeapon,
    AmmoTool,
    Disinfection,
}
