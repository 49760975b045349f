// Stand-in for the game's LG_Grid, written from ForgeCore's callers.
using UnityEngine;

/// <summary>A dimension's grid of cells.</summary>
public class LG_Grid : Il2CppSystem.Object
{
    public LG_Grid(nint pointer) : base(pointer)
    {
    }

    public LG_Grid() : base(0)
    {
    }

    public Vector3 m_gridPosition;

    public float m_cellDim = 64f;

    public float m_cellDimHalf = 32f;

    /// <summary>Cells by (x, z); a test fills it.</summary>
    public readonly Dictionary<(int X, int Z), LG_Cell> Cells = new();

    public LG_Cell GetCell(int x, int z) => Cells.TryGetValue((x, z), out var cell) ? cell : null;
}
