// Stand-in for the game's pItemData_Custom, written from ForgeCore's callers.

namespace Player;

/// <summary>An item's custom replicated values.</summary>
public struct pItemData_Custom
{
    public float ammo;
}
