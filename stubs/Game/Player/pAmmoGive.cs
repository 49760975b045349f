// Stand-in for the game's pAmmoGive (an ammunition gift as the session sends it), written from ForgeCore's callers.
namespace Player;

public struct pAmmoGive
{
    public SNetwork.pPlayer targetPlayer;
    public float ammoStandardRel;
    public float ammoSpecialRel;
    public float ammoClassRel;
}
