/*
 * Callbacks take effect, sound, model and pose structs by in, so they are readonly.
 */
namespace ForgeCore;

public interface IShownObserver {
	void Effect(in ShownEffect effect);
	void Sound(in ShownSound sound);
	void SoundEnded(long loop);
	void Model(in ShownModel model);
	void Pose(in ShownPose pose);
}
