// Stand-in for the game's LG_Geomorph, written from ForgeCore's callers.

/// <summary>A room prefab of the level, with its node volume.</summary>
public class LG_Geomorph : UnityEngine.MonoBehaviour
{
    public LG_Geomorph(nint pointer) : base(pointer)
    {
    }

    public LG_Geomorph() : base(0)
    {
    }

    public Il2CppSystem.Object m_nodeVolume;
}
