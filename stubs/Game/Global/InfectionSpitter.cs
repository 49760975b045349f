// Stand-in for the game's InfectionSpitter, written from ForgeCore's callers.

/// <summary>An infection spitter on a wall.</summary>
public class InfectionSpitter : UnityEngine.MonoBehaviour
{
    public InfectionSpitter(nint pointer) : base(pointer)
    {
    }

    public InfectionSpitter() : base(0)
    {
    }

    public bool m_isGlued;

    public bool m_isExploding;

    public void DoGetGlued() => m_isGlued = true;

    public void DoExplode() => m_isExploding = true;
}
