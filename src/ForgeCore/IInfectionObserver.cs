/*
 * Before returns a float that is later handed back to After as its before parameter.
 */
namespace ForgeCore;

public interface IInfectionObserver {
	float Before(global::Dam_PlayerDamageBase receiver);

	void After(global::Dam_PlayerDamageBase receiver,
		global::pInfection data, float before);
}
