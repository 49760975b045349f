// Stand-in for the game's INM_NoiseMaker, written from ForgeCore's callers.
/// <summary>Something that makes noise.</summary>
public class INM_NoiseMaker : Il2CppSystem.Object
{
    public INM_NoiseMaker(nint pointer) : base(pointer) { }
    public INM_NoiseMaker() : base(0) { }
}
