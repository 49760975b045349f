// Stand-in for the game's LG_Ladder, written from ForgeCore's callers.

/// <summary>A ladder in the level.</summary>
public class LG_Ladder : UnityEngine.MonoBehaviour
{
    public LG_Ladder(nint pointer) : base(pointer)
    {
    }

    public LG_Ladder() : base(0)
    {
    }

    public ushort SyncID { get; set; }

    public bool m_enemyClimbingOnly;
}
