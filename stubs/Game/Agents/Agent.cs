// Stand-in for the game's Agent, written from ForgeCore's callers.
using UnityEngine;

namespace Agents;

/// <summary>A living thing in the level: players and enemies derive it.</summary>
public class Agent : MonoBehaviour
{
    public Agent(nint pointer) : base(pointer)
    {
    }

    public Agent() : base(0)
    {
    }

    public bool Alive { get; set; } = true;

    public int GlobalID { get; set; }

    public eDimensionIndex DimensionIndex { get; set; }

    public Vector3 Position
    {
        get => transform.position;
        set => transform.position = value;
    }

    public Vector3 EyePosition { get; set; }

    public NoiseType Noise { get; set; }

    public AIGraph.AIG_CourseNode CourseNode { get; set; }

    public enum NoiseType
    {
        Walk,
        Run,
        SlowRun,
        Jump,
        Crouch,
    }
}
