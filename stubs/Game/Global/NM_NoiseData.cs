// Stand-in for the game's NM_NoiseData, written from ForgeCore's callers.
using AIGraph;
using UnityEngine;

/// <summary>One noise, as the noise manager spreads it.</summary>
public struct NM_NoiseData
{
    public INM_NoiseMaker noiseMaker;
    public AIG_CourseNode node;
    public Vector3 position;
    public float radiusMin;
    public float radiusMax;
    public float yScale;
    public NM_NoiseType type;
    public bool includeToNeightbourAreas;
    public bool raycastFirstNode;
}
