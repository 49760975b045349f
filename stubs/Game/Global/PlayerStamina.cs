// Stand-in for the game's PlayerStamina, written from ForgeCore's callers.

/// <summary>A player's stamina.</summary>
public class PlayerStamina : UnityEngine.MonoBehaviour
{
    public PlayerStamina(nint pointer) : base(pointer)
    {
    }

    public PlayerStamina() : base(0)
    {
    }

    public Player.PlayerAgent m_owner;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void UseStamina(float amount)
    {
    }
}
