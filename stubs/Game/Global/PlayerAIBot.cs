// Stand-in for the game's PlayerAIBot, written from ForgeCore's callers.

/// <summary>A bot's brain on a player body.</summary>
public class PlayerAIBot : UnityEngine.MonoBehaviour
{
    public PlayerAIBot(nint pointer) : base(pointer)
    {
    }

    public PlayerAIBot() : base(0)
    {
    }


    public void SetEnabled(bool enabled) => this.enabled = enabled;
}
