// Stand-in for the game's InputAction, written from ForgeCore's callers: the named actions they use; the code also
// names others by value.
public enum InputAction
{
    None = 0,
    MoveHorizontal = 1,
    MoveVertical = 2,
    Jump = 3,
    SelectMelee = 40,
    SelectStandard = 41,
    SelectSpecial = 42,
    SelectTool = 43,
    SelectResourcePack = 44,
    SelectConsumable = 45,
    SelectHackingTool = 46,
    MenuClick = 70,
    MenuLeft = 71,
    MenuRight = 72,
}
