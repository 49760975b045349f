/*
 * Before can change damage through ref and returns a HitState, the type that After and Faulted
 * accept.
 */
namespace ForgeCore;

public interface IPlayerHitObserver {
	HitState Before(global::Dam_PlayerDamageBase receiver,
		ref float damage, Agents.Agent source);
	void After(global::Dam_PlayerDamageBase receiver,
		Agents.Agent source, HitState state);

	void Faulted(HitState state);
}
