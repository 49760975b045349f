// Stand-in for the game's CM_PageLoadout, written from ForgeCore's callers.
namespace CellMenu;


/// <summary>The loadout page of the main menu. Current is set by a test.</summary>
public class CM_PageLoadout : CM_PageBase
{
    public CM_PageLoadout(nint pointer) : base(pointer)
    {
    }

    public CM_PageLoadout() : base(0)
    {
    }

    public static CM_PageLoadout Current { get; set; }

    public CM_Item m_readyButton;

    /// <summary>The players' bars on the page.</summary>
    public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<CM_PlayerLobbyBar> m_playerLobbyBars;

    public CM_Item m_dropButton;

    /// <summary>The local player's ready turns over.</summary>
    public void OnReadyButtonClicked() => SNetwork.SNet.LocalPlayer.IsReady = !SNetwork.SNet.LocalPlayer.IsReady;

    /// <summary>The drop: the builder takes the active expedition's seeds and the game leaves the lobby to generate
    /// the level.</summary>
    public void EXT_StartExpedition()
    {
        var expedition = RundownManager.ActiveExpedition;
        expedition.GetSeeds(out var host, out var session);
        LevelGeneration.Builder.BuildSeed = (uint)expedition.Seeds.BuildSeed;
        LevelGeneration.Builder.HostIDSeedRandom = new() { Seed = host };
        LevelGeneration.Builder.SessionSeedRandom = new() { Seed = session };
        GameStateManager.ChangeState(eGameStateName.Generation);
    }
}
