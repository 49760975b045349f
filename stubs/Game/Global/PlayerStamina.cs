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

    public float Stamina { get; set; } = 1f;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void UseStamina(float amount) => Stamina = System.Math.Max(0f, Stamina - amount);
}
