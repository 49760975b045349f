// Stand-in for the game's pNavMarkerState and pNavMarkerInteraction, written from ForgeCore's callers.
using UnityEngine;

public struct pNavMarkerState
{
    public eNavMarkerStatus status;
    public Vector3 worldPos;
}

public struct pNavMarkerInteraction
{
}
