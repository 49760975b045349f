// Stand-in for the game's EnvironmentStateManager, written from ForgeCore's callers.

/// <summary>The level's fog and lights. Current is set by a test.</summary>
public class EnvironmentStateManager : Il2CppSystem.Object
{
    public EnvironmentStateManager(nint pointer) : base(pointer)
    {
    }

    public EnvironmentStateManager() : base(0)
    {
    }

    public static EnvironmentStateManager Current { get; set; }

    public SNetwork.SNet_StateReplicator<pEnvironmentState, pEnvironmentInteraction> m_stateReplicator;

    public static uint FogId;

    public static void SetFogSettingsLocal(uint fogId) => FogId = fogId;

    public static uint GetCurrentFogID(eDimensionIndex dimension) => FogId;

    public static void UpdateAllLightModes(pEnvironmentState state, bool instant)
    {
    }

    public static void InstantUpdateEnvironmentSettings()
    {
    }
}
