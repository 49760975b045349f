// Stand-in for the game's PlayerManager, written from ForgeCore's callers.

namespace Player;

/// <summary>The players in the level.</summary>
public class PlayerManager : UnityEngine.MonoBehaviour
{
    public PlayerManager(nint pointer) : base(pointer)
    {
    }

    public PlayerManager() : base(0)
    {
    }

    public static PlayerManager Current { get; set; }

    /// <summary>Null outside a level; a test fills it.</summary>
    public static Il2CppSystem.Collections.Generic.List<PlayerAgent> PlayerAgentsInLevel { get; set; }

    public static PlayerAgent LocalPlayerAgent { get; set; }

    public static PlayerAgent GetLocalPlayerAgent() => LocalPlayerAgent;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void OnPlayerSpawned(pPlayerSpawnData spawnData)
    {
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void OnPlayerDespawned(SNetwork.SNet_Player snetPlayer)
    {
    }

    public float m_playerMissingTime;

    public void DisableBotAI()
    {
    }

    /// <summary>The four slots' colours.</summary>
    private static readonly UnityEngine.Color[] StaticPlayerColors =
        { new(1f, 0f, 0f, 1f), new(0f, 1f, 0f, 1f), new(0f, 0f, 1f, 1f), new(1f, 0.92f, 0.016f, 1f) };

    /// <summary>
    /// In this stub, any slot number, even a negative one, wraps onto the four colours: slot -1
    /// gives ((-1 % 4) + 4) % 4 = 3, the fourth colour.
    /// </summary>
    public static UnityEngine.Color GetStaticPlayerColor(int slot) => StaticPlayerColors[((slot % 4) + 4) % 4];
}
