// Stand-in for the game's pEnvironmentState, written from ForgeCore's callers.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

/// <summary>The replicated light modes: per dimension, per layer, per zone.</summary>
public struct pEnvironmentState
{
    public pDimensionLightState[] DimensionLightState;
}

public struct pDimensionLightState
{
    public pLayerLightState[] LayerLightState;
}

public struct pLayerLightState
{
    public Il2CppStructArray<byte> ZoneLightsState;
}

public struct pEnvironmentInteraction
{
}
