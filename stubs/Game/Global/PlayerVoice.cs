// Stand-in for the game's PlayerVoice, written from ForgeCore's callers.

/// <summary>A player's voice.</summary>
public class PlayerVoice : UnityEngine.MonoBehaviour
{
    public PlayerVoice(nint pointer) : base(pointer)
    {
    }

    public PlayerVoice() : base(0)
    {
    }

    public void SayLine(uint eventId, uint seed, uint inDialog, uint startDialog, uint subtitle)
    {
    }
}
